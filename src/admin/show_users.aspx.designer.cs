namespace agilent_test.admin
{
    public partial class show_users
    {
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.WebControls.GridView gv_users;
    }
}
