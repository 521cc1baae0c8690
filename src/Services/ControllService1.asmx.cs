/*
 * Exposes script-callable web methods that run a JSON list of measurement steps against devices
 * and return the same list, serialized, with results filled in. Each method first compares the
 * supplied nonce with the one from the database class and returns a fixed error value on mismatch.
 * Start deserializes the steps and walks them recursively through doLoop, which expands loops into
 * variables, substitutes them into text commands, sends those commands to a device and sleeps on
 * delays. Two static fields are shared across requests: a cancel flag that Cancel sets and doLoop
 * checks, and the last command sent, which getActualCommand returns for polling.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;
using System.Xml.Linq;

namespace agilent_test.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ControllService1 : System.Web.Services.WebService
    {
        agilent_test.lib.class_database DataConn;
        /// <summary>
        /// Static, so a Cancel request affects a Start running in another request; doLoop reads it
        /// only when it enters a step, so a device command already in progress still completes.
        /// </summary>
        static bool cancel = false;
        /// <summary>
        /// Static and overwritten after every text command, so a poller sees the most recent
        /// command from whichever Start is running.
        /// </summary>
        static string actual_command = "";
        agilent_test.lib.jzDevice devices = new agilent_test.lib.jzDevice();
        [WebMethod]
        public string Start(string data, string nonce)
        {
            DataConn = new agilent_test.lib.class_database();
            if (nonce == DataConn.getNonce())
            {
                // Both shared fields are reset here, so a cancel issued before this call does not
                // stop the new run.
                cancel = false;
                actual_command = "";
                List<oneItem> arraysList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<oneItem>>(data);
                foreach (oneItem ai in arraysList)
                {
                    // A foreach iteration variable cannot be passed by ref, so each step is copied
                    // to a local first; its output is cleared so the text branch starts a fresh
                    // result table.
                    oneItem ai2 = ai;
                    ai2.output = null;
                    doLoop(ref ai2);
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(arraysList);
            }
            else { return "Chybný přístup!"; }
        }
        [WebMethod]
        public bool Cancel(string nonce)
        {
            DataConn = new agilent_test.lib.class_database();
            if (nonce == DataConn.getNonce())
            {
                cancel = true;
                return cancel;
            }
            else { return false; }
        }
        [WebMethod]
        public string getActualCommand(string nonce)
        {
            DataConn = new agilent_test.lib.class_database();
            if (nonce == DataConn.getNonce())
            {
                return actual_command;
            }
            else { return "Chybný přístup!"; }
        }
        [WebMethod]
        public bool heartBeat(string user, string nonce)
        {
            DataConn = new agilent_test.lib.class_database();
            if (nonce == DataConn.getNonce())
            {
                return DataConn.heartBeat(user,DateTime.Now);
            }
            else { return false; }
        }

        /// <summary>
        /// itemVariables holds the loop variables currently in scope, keyed by name, and is passed
        /// down so nested loops and text steps share one dictionary.
        /// </summary>
        private void doLoop(ref oneItem item, Dictionary<string, string> itemVariables = null)
        {
            if (cancel) { }
            else
            {
                switch (item.type)
                {
                    case "loop":
                        // A loop runs only with a variable name and positive stop and step; for
                        // example start 1, stop 3, step 1 sets the variable to 1, 2 and 3 and runs
                        // every child step each time.
                        if (item.variableName != "" && item.stop > 0 && item.step > 0)
                        {
                            for (double i = item.start; i <= item.stop; i = i + item.step)
                            {
                                if(item.childs.Capacity > 0)
                                { 
                                    if (item.variableName != "")
                                    {
                                        if (itemVariables == null) { itemVariables = new Dictionary<string, string>(); }
                                        itemVariables[item.variableName] = i.ToString();
                                    }
                                    foreach (oneItem it in item.childs)
                                    {
                                        oneItem it2 = it;
                                        doLoop(ref it2, itemVariables);
                                    }
                                }
                            }
                            // Removing the variable after the loop keeps it from leaking into
                            // sibling steps that follow.
                            if (item.variableName != "" && itemVariables != null)
                            {
                                itemVariables.Remove(item.variableName);
                            }
                        }
                        break;
                    case "text":
                        if (item.device == "") {
                            item.output = new Dictionary<string, Dictionary<string, string>>();
                            item.output["0"] = new Dictionary<string, string>();
                            item.output["0"]["0"] = "Chyba: nebyl zvolen přístroj";
                        } else {
                            // Placeholders in the form %name% in the input are replaced by the
                            // current loop values.
                            string command = item.input;
                            string outText = "";
                            if (itemVariables != null)
                            {
                                // With exactly one variable the result column is labelled Output;
                                // with more, the label is built from every variable after the
                                // first, e.g. V=1 and I=0.5 give the column "I=0.5 ".
                                if (itemVariables.Count() == 1) { outText = "Output"; }
                                int i = 0;
                                foreach (KeyValuePair<string, string> itemVariable in itemVariables)
                                {
                                    // A value formatted with a comma decimal separator, such as
                                    // 0,5, is sent to the device as 0.5.
                                    string val = itemVariable.Value.Replace(",", ".");
                                    command = command.Replace("%" + itemVariable.Key + "%", val);
                                    if(i > 0)
                                    {
                                        outText = outText + itemVariable.Key + "=" + val + " ";
                                    }
                                    i++;
                                }
                                if (item.output == null)
                                {
                                    item.output = new Dictionary<string, Dictionary<string, string>>();
                                    if (itemVariables != null)
                                    {
                                        item.output["head"] = new Dictionary<string, string>();
                                        item.output["head"]["0"] = itemVariables.First().Key;
                                    }
                                }
                                if (outText != "")
                                {
                                    // Rows are keyed by the first variable's value and columns by
                                    // the label above, giving one table cell per loop combination;
                                    // the head row maps column keys to labels.
                                    string critVariable = itemVariables.First().Value.Replace(",", ".");
                                    if (!item.output.ContainsKey(critVariable))
                                    {
                                        item.output.Add(critVariable, new Dictionary<string, string>());
                                        item.output[critVariable]["0"] = critVariable;
                                    }
                                    item.output[critVariable][outText] = devices.start(item.device, command);
                                    item.output["head"][outText] = outText;
                                }
                            }
                            else
                            {
                                // Without loop variables the command runs once and the table has a
                                // single Output cell.
                                item.output = new Dictionary<string, Dictionary<string, string>>();
                                item.output["head"] = new Dictionary<string, string>();
                                item.output["0"] = new Dictionary<string, string>();
                                item.output["head"]["0"] = "Output";
                                item.output["0"]["0"] = devices.start(item.device, command);
                            }
                            actual_command = command;
                        }
                        break;
                    case "delay":
                        // Delays of 30000 ms or more are skipped entirely rather than shortened.
                        if (item.delay < 30000) { System.Threading.Thread.Sleep(item.delay); }
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
