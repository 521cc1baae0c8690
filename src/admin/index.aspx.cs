/*
 * Admin landing page. After the session guard and hidden-field setup, it loads every lab through
 * getLabs. It serializes the labs to JSON in dataLab's ng-init attribute, so the client-side
 * AngularJS scope starts with a labs variable.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using agilent_test.lib;
using Newtonsoft.Json;



namespace agilent_test.admin
{
    public partial class index : System.Web.UI.Page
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

            List<oneLab> output = DataConn.getLabs();
            dataLab.Attributes["ng-init"] = "labs =" + JsonConvert.SerializeObject(output) + "; ";
        }
    }
}
