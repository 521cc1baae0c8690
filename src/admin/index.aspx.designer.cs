namespace agilent_test.admin
{
    public partial class index
    {
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl dataLab;
    }
}
