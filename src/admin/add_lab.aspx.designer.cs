namespace agilent_test.admin
{
    public partial class add_lab
    {
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.WebControls.HiddenField hf_startTime;
        protected global::System.Web.UI.WebControls.DropDownList ddl_time;
        protected global::System.Web.UI.WebControls.TextBox tb_count;
    }
}
