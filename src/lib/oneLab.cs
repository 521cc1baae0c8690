/*
 * One lab slot, serialized to and from JSON between the admin pages and client script.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace agilent_test.lib
{
    public class oneLab
    {
        public int MereniID = 0;
        public DateTime startTime;
        public DateTime endTime;
        public KeyValuePair<int, string> user;
        public string newUser = "", newPass = "";
    }
}
