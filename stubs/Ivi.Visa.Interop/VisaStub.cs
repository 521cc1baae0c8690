// Stand-in for the VISA COM library (Ivi.Visa.Interop) and the SCPI instruments behind it:
// neither COM nor the instruments can be had here. Only the members that lib/jzDevice.cs uses.
// The simulated instruments are the resource names in the environment variable VISA_INSTRUMENTS
// (separated by ';'). Each keeps the values written to it: "HEADER value" stores, "HEADER?" answers
// the stored value, "*IDN?" answers an identity naming the resource, "*OPC?" answers 1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop
{
    public enum AccessMode { NO_LOCK = 0 }

    public interface IMessage
    {
        int Timeout { get; set; }
        void Clear();
    }

    public interface ResourceManager
    {
        string[] FindRsrc(string expr);
        IMessage Open(string ResourceName, AccessMode mode, int openTimeout, string OptionString);
    }

    public interface FormattedIO488
    {
        IMessage IO { get; set; }
        void WriteString(string data, bool flushAndEND);
        string ReadString();
    }

    public class ResourceManagerClass : ResourceManager
    {
        static readonly Dictionary<string, Dictionary<string, string>> settings = new Dictionary<string, Dictionary<string, string>>();

        static string[] Instruments()
        {
            return (Environment.GetEnvironmentVariable("VISA_INSTRUMENTS") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] FindRsrc(string expr)
        {
            // VISA: '?' is any one character, '*' repeats the one before it
            Regex pattern = new Regex("^" + expr.Replace("?", ".") + "$", RegexOptions.IgnoreCase);
            return Instruments().Where(name => pattern.IsMatch(name)).ToArray();
        }

        /// <summary>
        /// The access mode, open timeout and option string are ignored in this stub, whereas real
        /// VISA applies them when it opens the session.
        /// </summary>
        public IMessage Open(string ResourceName, AccessMode mode, int openTimeout, string OptionString)
        {
            if (!Instruments().Contains(ResourceName))
                throw new COMException("VI_ERROR_RSRC_NFOUND: Insufficient location information or the requested device or resource is not present in the system.");
            lock (settings)
            {
                if (!settings.ContainsKey(ResourceName))
                    settings[ResourceName] = new Dictionary<string, string>();
                return new Instrument(ResourceName, settings[ResourceName]);
            }
        }
    }

    class Instrument : IMessage
    {
        readonly string name;
        readonly Dictionary<string, string> values;
        readonly Queue<string> answers = new Queue<string>();

        public Instrument(string name, Dictionary<string, string> values)
        {
            this.name = name;
            this.values = values;
        }

        public int Timeout { get; set; }

        public void Clear() { answers.Clear(); }

        public void Write(string message)
        {
            List<string> replies = new List<string>();
            lock (values)
            {
                foreach (string part in message.Split(';').Select(p => p.Trim()).Where(p => p != ""))
                {
                    string[] words = part.Split(new[] { ' ' }, 2);
                    string header = words[0].ToUpperInvariant();
                    if (header == "*IDN?")
                        replies.Add("Simulated instrument," + name + ",0,1.0");
                    else if (header == "*OPC?")
                        replies.Add("1");
                    else if (header.EndsWith("?"))
                        replies.Add(values.ContainsKey(header.TrimEnd('?')) ? values[header.TrimEnd('?')] : "");
                    else if (words.Length > 1)
                        values[header] = words[1].Trim();
                }
            }
            if (replies.Count > 0)
                answers.Enqueue(string.Join(";", replies) + "\n");
        }

        /// <summary>
        /// An empty answer queue throws the timeout error at once here. Real VISA first waits for
        /// the session's Timeout, which this stub only stores.
        /// </summary>
        public string Read()
        {
            if (answers.Count == 0)
                throw new COMException("VI_ERROR_TMO: Timeout expired before operation completed.");
            return answers.Dequeue();
        }
    }

    public class FormattedIO488Class : FormattedIO488
    {
        public IMessage IO { get; set; }

        /// <summary>
        /// flushAndEND is ignored in this stub; each call is handled as one complete message.
        /// </summary>
        public void WriteString(string data, bool flushAndEND) { ((Instrument)IO).Write(data); }

        public string ReadString() { return ((Instrument)IO).Read(); }
    }
}
