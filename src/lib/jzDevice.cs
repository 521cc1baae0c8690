using Ivi.Visa.Interop;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace agilent_test.lib
{
    /// <summary>
    /// Pairs a VISA resource manager with a formatted I/O session. One instance is cached per
    /// instrument address.
    /// </summary>
    public class jzDeviceResource
    {
        public ResourceManager rMgr = new ResourceManagerClass();
        public FormattedIO488 Connection = new FormattedIO488Class();
    }

    public class jzDevice
    {
        /// <summary>
        /// Open sessions keyed by address. Entries are never removed, so each address is opened at
        /// most once per jzDevice instance.
        /// </summary>
        private List<KeyValuePair<string, jzDeviceResource>> resources = new List<KeyValuePair<string, jzDeviceResource>>();
        private string log = "";
        public TextBoxMode Multiline { get; set; }

        /// <summary> 
        /// Akce pro nalezeni jednotlivych prostredku (rsrc).
        /// Ve vypisu se vraci pouze zarizeni, ktera odpovedela na identifikaci.
        /// </summary>      
        /// <returns>Vypis prostredku</returns>
        public List<KeyValuePair<string, string>> findRsrc()
        {
            ResourceManager pRM = new ResourceManagerClass();
            // ?*INSTR matches every VISA instrument resource.
            var arList = pRM.FindRsrc("?*INSTR");
            List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();

            foreach (string an in arList)
            {
                string device = "";
                // Reset for each address, because start sets log on a COM error and a non-empty
                // log afterwards marks the device as silent.
                log = "";
                // Aby to nekdy nespadlo na nektere vstupy
                try
                {
                    // Opening or querying an unresponsive address can throw, and such devices are
                    // skipped.
                    device = start(an, "*IDN?;");
                }
                catch (System.InvalidCastException)
                {

                }
                catch (COMException)
                {

                }

                // Zarizeni, ktere neodpovedelo (chyba v log), se nevypisuje.
                if (device != "" && log == "")
                {
                    // Key is the *IDN? reply and value is the VISA address.
                    ret.Add(new KeyValuePair<string, string>(device, an));
                }
            }
            return ret;
        }

        // Metoda pro start konkretniho zarizeni
        public string start(string address, string command)
        {
            // Volani funkce checkResource pro nalezeni zarizeni predaneho pres parametr address.
            jzDeviceResource res = checkResource(address);

            // Command opatreny synchronizaci.
            string command2 = command+"; *OPC?";
            // Zapis commandu do konkretniho zarizeni.
            res.Connection.WriteString(command2, true);
            // Specializovani navratove hodnoty, kterou budeme posilat na front-end.
            string readResult = "";

            try
            {
                // Cteni dat ze zarizeni pres ReadString() bez parametru.
                // Navratova hordnota readResult se necha cist ze  zarizeni, i pokud je command prazdny.
                readResult = res.Connection.ReadString();
                // Odstraneni noveho radku a koncoveho ";1" (odpoved na *OPC?) z navratove hodnoty.
                readResult = readResult.Replace("\n", "");
                // The appended *OPC? makes the device answer ";1" after the query reply, so "X;1"
                // becomes "X". A non-query command returns just "1", which is left as is.
                if (readResult.EndsWith(";1"))
                    readResult = readResult.Substring(0, readResult.Length - 2);
            }
            catch (COMException e)
            {
                // V pripade vyjimky se vrati zprava vyjimky.
                readResult = e.Message;
                // findRsrc relies on this to tell a failed device from one that answered.
                log = readResult;
            }
            // Navracena hodnota pro Front-end
            return readResult;
        }

        // Vrati prostredek pro zarizeni na uvedene adrese; neni-li v listu resources, otevre nove spojeni a prida ho do listu.
        private jzDeviceResource checkResource(string address)
        {
            bool existsInList = false;
            jzDeviceResource ret = new jzDeviceResource();

            // Foreach cylkus pro proeistovani listu jedn. v resources.
            foreach (KeyValuePair<string, jzDeviceResource> rs in resources)
            {
                // KeyValuePair key/value -> dojde-li ke shode adresy v listu s adresou na vstupu.
                if (rs.Key == address)
                {
                    existsInList = true;
                    ret = rs.Value;
                    break;
                }
            }

            // Nenasleduje-li nalezeni, zacne se do list pridavat nove zarizeni
            if (!existsInList)
            {
                // Definovani pristupu k zarizeni za pomoci ResourceManagerClass rMgr a FormattedIO488Class.
                ret.Connection.IO = (IMessage)ret.rMgr.Open(address, AccessMode.NO_LOCK, 2000, null);

                // Definice timeoutu pro vlozeni zarizeni.
                ret.Connection.IO.Timeout = 2000;
                // Smazani stredni pameti (buffer) zarizeni.
                ret.Connection.IO.Clear();
                // Pridani noveho zarizeni do listu 'resources'.
                resources.Add(new KeyValuePair<string, jzDeviceResource>(address, ret));
            }

            return ret;  
        }

        //Funkce, pro nacteni a zobrazeni jednotlivych pristoju
        public List<KeyValuePair<string, string>> showDevices(string path)
        {
            List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();

            // Vytvoreni dokumentu pro analyzu XML souboru
            XmlDocument xmldoc = new XmlDocument();
            // Nacteni XML dokumentu
            xmldoc.Load(HttpContext.Current.Server.MapPath(path));

            // Ziskani dat z Root elementu
            XmlNodeList device_nodes = xmldoc.DocumentElement.SelectNodes("device");

            // Each device element needs address and name children. A missing child makes
            // SelectSingleNode return null and throws. Key is address, value is name.
            foreach (XmlNode device_node in device_nodes)
            {
                ret.Add(new KeyValuePair<string, string>(device_node.SelectSingleNode("address").InnerText,
               device_node.SelectSingleNode("name").InnerText));
            }


            return ret;
        }
    }
}
