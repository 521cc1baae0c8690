namespace agilent_test.admin
{
    public partial class Install
    {
        protected global::System.Web.UI.WebControls.TextBox tb_name;
        protected global::System.Web.UI.WebControls.TextBox tb_pass;
    }
}
