namespace agilent_measurement
{
    public partial class Default
    {
        protected global::System.Web.UI.WebControls.Label lblResponse;
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl dataDevices;
    }
}
