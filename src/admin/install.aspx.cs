/*
 * First-run setup page. While checkInstall reports no installation, it lets someone create a user
 * with role 3. Once installed, it redirects straight to the home page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using agilent_test.lib;
using System.Security.Cryptography;

namespace agilent_test.admin
{
    public partial class Install : System.Web.UI.Page
    {
        private lib.class_database DataConn;
        protected void Page_Load(object sender, EventArgs e)
        {
            DataConn = new lib.class_database();
            if (DataConn.checkInstall())
            {
                Response.Redirect("../Default.aspx");
            }

        }

        protected void btn_add_Click(object sender, EventArgs e)
        {

            // Checked again on the click, so a postback arriving after installation adds no
            // further role-3 user.
            if (!DataConn.checkInstall())
            {
                string output = DataConn.addUser(tb_name.Text, tb_pass.Text, 3);
                int a = 0;
                // A numeric addUser result is taken as success and moves to the home page inside
                // the same request.
                if (int.TryParse(output, out a))
                {
                    Server.Transfer("../Default.aspx");
                }
            }
            
        }
    }
}
