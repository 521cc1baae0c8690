/*
 * Wraps a label that stays hidden until showLog shows it with the message and a CSS class made of
 * "alert alert-" plus type.
 */
using System.Web;
using System.Web.UI.WebControls;

namespace agilent_test.lib
{
    public class jzLog
    {
        private Label lbl_out;
        public jzLog(Label lbl)
        {
            lbl_out = lbl;
            lbl_out.Visible = false;
        }

        public void showLog(string message, string type)
        {
            lbl_out.Visible = true;
            lbl_out.Text = message;
            lbl_out.CssClass = "alert alert-"+type;
        }
    }
}
