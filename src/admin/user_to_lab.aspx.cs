/*
 * Second step after add_lab: assigning users to the slots just created. Page_Load takes the slot
 * IDs from Session["IDs"] and looks up the start and end of each numeric ID. It writes those slots
 * and the user list into dataLab's ng-init for the client. On submit, the client's edited list
 * comes back as JSON in dataLab.Value. Each slot with a positive ID is then booked for an existing
 * user, or for a role-1 account created from the typed name and password. Any failure is shown in
 * the master page's label and keeps the page; if all succeed, control moves to index.aspx.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;

namespace agilent_test.admin
{
    public partial class user_to_lab : System.Web.UI.Page
    {
        

        private lib.class_database DataConn;
        private lib.jzLog log;
        private List<string> IDs = new List<string>();
        private List<lib.oneLab> json = new List<lib.oneLab>();

        protected void Page_Load(object sender, EventArgs e)
        {
            DataConn = new lib.class_database();
            // Messages go to the label on the master page, since this page has no label of its
            // own.
            Label lblResponse = (Label)this.Master.FindControl("lblResponse");
            log = new lib.jzLog(lblResponse);
            if (Session["DP"] != "logedin")
            {
                Response.Redirect("../Default.aspx");
            }
            if (Session["Nonce"] != null)
            {
                nonce.Value = Session["Nonce"].ToString();
            }
            // Null when the page is opened without going through add_lab; then nothing is rendered
            // into dataLab.
            IDs = (List<string>)Session["IDs"];

            List<KeyValuePair<int, string>> u = DataConn.getUsers();
            // Key 0 marks the "new user" choice; btn_next_Click checks for Key == 0 to create an
            // account instead of using an existing ID.
            u.Insert(0, new KeyValuePair<int, string>(0, "-- Nový uživatel --"));

            if (IDs != null)
            {
                foreach (string ID in IDs)
                {
                    lib.oneLab oL = new lib.oneLab();
                    int jID = 0;
                    // A non-numeric entry is the text addLab returned for a slot it did not
                    // create, so it is reported as a taken time and left out of the list.
                    if (int.TryParse(ID, out jID))
                    {
                        oL.MereniID = jID;
                        oL.startTime = DataConn.getStartTime(jID);
                        oL.endTime = DataConn.getEndTime(jID);
                        json.Add(oL);
                    }
                    else
                    {
                        log.showLog("Čas je již obsazen jiným cvičením!", "danger");
                    }
                }

                userName.Value = Session["User"].ToString();
                // The user list is serialized as an array of {Key, Value} objects, the same shape
                // that oneLab.user is read back from.
                dataLab.Attributes["ng-init"] = "labs =" + JsonConvert.SerializeObject(json) + "; users=" + JsonConvert.SerializeObject(u);
            }

        }

        protected void btn_next_Click(object sender, EventArgs e)
        {
            // The hidden field is expected to hold the JSON array the client built from the labs
            // set in Page_Load.
            string jdata = dataLab.Value;
            List<lib.oneLab> output = JsonConvert.DeserializeObject<List<lib.oneLab>>(jdata);
            bool sentMail = sendMail.Checked;
            bool booked = true;

            foreach (lib.oneLab o in output) { 
                // MereniID 0, the oneLab default, means the entry is not a real slot and is
                // skipped.
                if(o.MereniID > 0)
                {
                    if (o.user.Key == 0)
                    {
                        string output2 = DataConn.addUser(o.newUser, o.newPass, 1);
                        int a = 0;
                        // The numeric addUser result is used as the new user's ID for the booking.
                        if (int.TryParse(output2, out a))
                        {
                            string output3 =
                            DataConn.bookUser(o.MereniID, a, sentMail, o.newUser, System.Convert.ToString(o.startTime), System.Convert.ToString(o.endTime));
                            // bookUser signals success with the exact string "ok"; any other text
                            // is shown as the error.
                            if (output3 != "ok")
                            {
                                log.showLog(output3, "danger");
                                booked = false;
                            }
                            
                        }
                        else
                        {
                            log.showLog(output2, "danger");
                            booked = false;
                        }
                    }
                    else
                    {
                        string output2 =
                        DataConn.bookUser(o.MereniID, o.user.Key, sentMail, o.user.Value, System.Convert.ToString(o.startTime), System.Convert.ToString(o.endTime));
                        if (output2 != "ok")
                        {
                            log.showLog(output2, "danger");
                            booked = false;
                        }
                    }
                    
                }
            }
            // A failure does not stop the loop, so the other slots are still booked; only the move
            // to index.aspx is held back.
            if (booked)
                Server.Transfer("./index.aspx");
        }
    }
}
