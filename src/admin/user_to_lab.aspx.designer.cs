namespace agilent_test.admin
{
    public partial class user_to_lab
    {
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden dataLab;
        protected global::System.Web.UI.WebControls.CheckBox sendMail;
    }
}
