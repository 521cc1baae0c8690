/*
 * Main page after login. Page_Load sends visitors without a "logedin" session home and fills the
 * hidden nonce and user fields. It merges the devices listed in App_Data/devices.xml with those
 * found by findRsrc and passes them to the client through ng-init. The admin button opens the
 * admin section only for users passing checkRole(…, 2) and otherwise shows a refusal. Logout calls
 * heartBeat with an empty name and today's date, then clears DP and User.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;

namespace agilent_measurement
{
    public partial class Default : System.Web.UI.Page
    {
        private agilent_test.lib.class_database DataConn;
        private string output = "";
        private agilent_test.lib.jzDevice devices = new agilent_test.lib.jzDevice();

        protected void Page_Load(object sender, EventArgs e)
        {
            // Hidden on every request so the refusal appears only after a denied click.
            lblResponse.Visible = false;
            DataConn = new agilent_test.lib.class_database();
            if (Session["DP"] != "logedin")
            {
                Response.Redirect("Default.aspx");
            }

             if (Session["Nonce"] != null)
            {
                nonce.Value = Session["Nonce"].ToString();
            }
            userName.Value = Session["User"].ToString();

            List<KeyValuePair<string, string>> list = devices.showDevices("~/App_Data/devices.xml");
            // Devices from the XML file come first, followed by the discovered resources.
            list.AddRange(devices.findRsrc());
            dataDevices.Attributes["ng-init"] = "devices =" + JsonConvert.SerializeObject(list) + "; ";
        }

        protected void users_controll_Click(object sender, EventArgs e)
        {
            if(DataConn.checkRole(Session["User"].ToString(), 2))
            {
                Response.Redirect("./admin/index.aspx");
            }
            else
            {
                lblResponse.Visible = true;
                lblResponse.Text = "Do této sekce nemáte povolený přístup!";
            }
        }

        protected void btn_logout_Click(object sender, EventArgs e)
        {
            DataConn.heartBeat("", DateTime.Today);
            // With DP emptied, the session guard on every page redirects from now on.
            Session["DP"] = "";
            Session["User"] = "";
            // Server.Transfer runs Default.aspx within this request, so the browser's address
            // stays on Controll.aspx.
            Server.Transfer("Default.aspx");
               
        }

    }
}
