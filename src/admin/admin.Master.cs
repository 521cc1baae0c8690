/*
 * Master page for the admin section; its load handler does nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using agilent_test.lib;

namespace agilent_test.admin
{
   public partial class admin : System.Web.UI.MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            

        }
    }
}
