/*
 * Admin page that lists lab slots in gv_labs together with the name of the assigned user. It
 * queries the database directly through ADO.NET with the configured connection string. The grid is
 * bound on the first request and rebound after each delete. Deleting reads the lab ID from the
 * row's text and removes the slot only for users passing checkRole(…, 2).
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;

namespace agilent_test.admin
{
    public partial class show_labs : System.Web.UI.Page
    {
        private lib.class_database DataConn;
        private lib.jzLog log;
        private string con = System.Configuration.ConfigurationManager.ConnectionStrings["DatabaseConnectionString"].ConnectionString;
        private SqlConnection sqlcon;


        protected void Page_Load(object sender, EventArgs e)
        {
            DataConn = new lib.class_database();
            if (Session["DP"] != "logedin")
            {
                Response.Redirect("../Default.aspx");
            }
            if (Session["Nonce"] != null)
            {
                nonce.Value = Session["Nonce"].ToString();
            }
            // Binding only on the first request lets postbacks such as RowDeleting work on the
            // rows rebuilt from view state.
            if (!IsPostBack)
            {
                showgrid();
            }
            userName.Value = Session["User"].ToString();
        }

        public void showgrid()
        {   //Řešení zobrazení dat, Nekopíruj, přepiš dle potřeby.
            DataTable dt = new DataTable();
            //cesta k DB
            sqlcon = new SqlConnection(con);
            sqlcon.Open();

            SqlDataAdapter da = new SqlDataAdapter();
            //propoj s DB
            string req = "SELECT c.MereniID, c.StartTime, c.EndTime, u.Name FROM Casy as c LEFT JOIN Uzivatele as u ON c.UzivatelID = u.UserID";
            //požadavek na data
            SqlCommand cmd = new SqlCommand(req);
            cmd.CommandType = CommandType.Text;
            cmd.Connection = sqlcon;
            da.SelectCommand = cmd;
            da.Fill(dt);
            sqlcon.Close();
            //co naplnit daty
            gv_labs.DataSource = dt;
            gv_labs.DataBind();
        }

     

        protected void gv_users_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            // Cells[1] is the second grid column, so the markup must keep the MereniID there;
            // Convert.ToInt32 throws if that text is not a number.
            if (DataConn.checkRole(Session["User"].ToString(), 2))
                DataConn.deleteLab(System.Convert.ToInt32(gv_labs.Rows[e.RowIndex].Cells[1].Text));
            // The grid is rebound even when the role check fails.
            showgrid();
        }
    }
}
