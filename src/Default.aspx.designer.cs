namespace agilent_test
{
    public partial class Default
    {
        protected global::System.Web.UI.WebControls.Panel login;
        protected global::System.Web.UI.WebControls.TextBox tbUsername;
        protected global::System.Web.UI.WebControls.TextBox tbPassword;
        protected global::System.Web.UI.WebControls.Panel wait;
        protected global::System.Web.UI.WebControls.Label lblResponse;
    }
}
