namespace agilent_test.admin
{
    public partial class add_user
    {
        protected global::System.Web.UI.WebControls.HiddenField nonce;
        protected global::System.Web.UI.WebControls.HiddenField userName;
        protected global::System.Web.UI.WebControls.TextBox tb_name;
        protected global::System.Web.UI.WebControls.TextBox tb_pass;
        protected global::System.Web.UI.WebControls.DropDownList ddl_role;
    }
}
