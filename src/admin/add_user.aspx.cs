/*
 * Admin form for creating a user account. After the usual session guard and hidden-field setup,
 * the add button works only for users passing checkRole(…, 2). It calls addUser with the selected
 * role.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using agilent_test.lib;
using System.Security.Cryptography;

namespace agilent_test.admin
{
    public partial class add_user : System.Web.UI.Page
    {
        private lib.class_database DataConn;

        protected void Page_Load(object sender, EventArgs e)
        {
            DataConn = new lib.class_database();

            if (Session["DP"] != "logedin") {
                Response.Redirect("../Default.aspx");
            }
            if (Session["Nonce"] != null)
            {
                nonce.Value = Session["Nonce"].ToString();
            }
            userName.Value = Session["User"].ToString();
        }

        protected void btn_add_Click(object sender, EventArgs e)
        {

            if (DataConn.checkRole(Session["User"].ToString(),2))
            {
                string output = DataConn.addUser(tb_name.Text, tb_pass.Text, System.Convert.ToInt32(ddl_role.SelectedValue));
                int a = 0;
                // addUser returns its result as text; a numeric result counts as success and
                // clears the form, and anything else leaves the inputs filled.
                if (int.TryParse(output, out a))
                {
                    tb_name.Text = "";
                    tb_pass.Text = "";
                }
            }
            
        }
    }
}
