/*
 * Login page. On each load it sends the visitor to the install page if the database reports no
 * installation. If someone is occupying the lab right now, it swaps the login panel for a wait
 * panel. It also prepares a one-line summary of the next lab. A successful login stores DP, User
 * and Nonce in the session, which the other pages check, and then opens Controll.aspx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace agilent_test
{
    public partial class Default : System.Web.UI.Page
    {
        private lib.class_database DataConn;
        private lib.jzLog log;
        /// <summary>
        /// Both stay null when no one occupies the lab or the next-lab lookup does not return
        /// exactly three parts.
        /// </summary>
        public string blockUser, nextLabInfo;
        protected void Page_Load(object sender, EventArgs e)
        {
            // Hidden by default so the wait panel appears only when checkOccupy names someone.
            wait.Visible = false;
            log = new lib.jzLog(lblResponse);
            DataConn = new lib.class_database();

            if (!DataConn.checkInstall())
            {
                Response.Redirect("./admin/Install.aspx");
            }

            // if someone is testing show the idle panel
            string occupyByName = DataConn.checkOccupy(DateTime.Now);
            if (occupyByName != "")
            {
                login.Visible = false;
                wait.Visible = true;
                blockUser = occupyByName;
            }

            List<string> nL = DataConn.getNextLab(DateTime.Now);
            // Joined only when there are exactly three parts, e.g. ["A","B","C"] becomes "A - B -
            // C".
            if(nL.Count == 3)
            {
                nextLabInfo = string.Join(" - ", nL);
            }
        }


        protected void btn_LogIn_Click(object sender, EventArgs e)
        {
            // if someone is testing redirect to iddle page
            string occupyByName = DataConn.checkOccupy(DateTime.Now);
            // Response.Redirect(string) ends the response, so the credentials below are not
            // checked while the lab is occupied.
            if (occupyByName != "")
            {
                login.Visible = false;
                wait.Visible = true;
                blockUser = occupyByName;
                Response.Redirect("Default.aspx");
            }

            if (DataConn.checkLogin(tbUsername.Text, tbPassword.Text))
            {
                // "logedin" is the exact value every other page compares Session["DP"] against.
                Session["DP"] = "logedin";
                Session["User"] = tbUsername.Text;
                Session["Nonce"] = DataConn.setNonce();
                Response.Redirect("Controll.aspx");
            }
            else
            {
                // Shown through jzLog in the response label with the "danger" style.
                log.showLog("Přihlašovací údaje jsou špatné.", "danger");
            }
                
            
            
        }


    }
}
