/*
 * Admin page that creates a run of back-to-back lab slots. Page_Load sends visitors without a
 * "logedin" session home and copies the nonce and user name into hidden fields. The button handler
 * works only for users passing checkRole(…, 2). It creates tb_count slots of ddl_time minutes
 * each, starting at the client-supplied time. The string returned for each slot goes into
 * Session["IDs"] for user_to_lab.aspx.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace agilent_test.admin
{
    public partial class add_lab : System.Web.UI.Page
    {
        private lib.class_database DataConn;
 
        protected void Page_Load(object sender, EventArgs e)
        {
            DataConn = new lib.class_database();

            if (Session["DP"] != "logedin")
            {
                Response.Redirect("../Default.aspx");
            }
            if (Session["Nonce"] != null)
            {
                nonce.Value = Session["Nonce"].ToString();
            }
            userName.Value = Session["User"].ToString();
        }
        protected void btn_next_Click(object sender, EventArgs e)
        {
            if (!DataConn.checkRole(Session["User"].ToString(), 2))
                return;
            double count = System.Convert.ToDouble(ddl_time.SelectedValue);
            double howMany = System.Convert.ToDouble(tb_count.Text);
            string StartStamp = hf_startTime.Value;
            // Removes the quotes, the trailing Z and the T separator from a JSON-style ISO
            // timestamp so Convert.ToDateTime can parse it; the time is then treated as local
            // without conversion.
            StartStamp = StartStamp.Replace("\"", "");
            StartStamp = StartStamp.Replace("Z", "");
            StartStamp = StartStamp.Replace("T", " ");

            DateTime startTime = System.Convert.ToDateTime(StartStamp);
            DateTime endTime = startTime;

            List<string> IDs = new List<string>();

            // howMany is a double, so a count of 2.5 runs three times (i = 0, 1, 2).
            for (int i = 0; i < howMany; i++)
            {
                // Each slot ends one minute before the next begins: with count 30 and a start of
                // 10:00, the slots are 10:00–10:29, 10:30–10:59, and so on.
                endTime = endTime.AddMinutes(count - 1);
                // The result is kept even when it is not a numeric ID; user_to_lab reports such
                // entries as a time already taken.
                IDs.Add(DataConn.addLab(startTime, endTime));
                startTime = startTime.AddMinutes(count);
                endTime = startTime;
            }

            Session["IDs"] = IDs;
            Response.Redirect("user_to_lab.aspx");
        }
    }
}
