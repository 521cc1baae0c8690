namespace agilent_test.admin
{
    public partial class show_labs
    {
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.WebControls.GridView gv_labs;
    }
}
