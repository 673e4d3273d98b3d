/*
 * Web form that lists the projects of the account named by a token in a data grid.
 * IsValidPostFormat requires installationID and token in the request and checks the token with
 * TokenHelper. On success it stores both values in the session under the same keys ViewImages
 * falls back to. Page_Load then binds the grid to DALUserProject.GetUserProjects, and a grid
 * command redirects to EditItem.aspx.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;
using VellevanX.Core.Logger;

public class ViewProjects : System.Web.UI.Page
{
    private AccountToken accountTokenUnEncrypted;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;
    protected System.Web.UI.WebControls.Label Label1;
    protected System.Web.UI.WebControls.DataGrid userProjects;


    protected void Page_Load(object sender, EventArgs e)
    {
        //Check to see if this is a valid data update transfer
        if (!this.IsValidPostFormat())
        {
            try
            {
                Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
            }
            catch
            {
            }
            return;
        }
        
        //databind grid

        DALUserProject dalUserProject = new DALUserProject();
        ReturnCodes returnCode = ReturnCodes._UNDEFINED_VALUE;
        // GetUserProjects uses the account token filled in by IsValidPostFormat, so the validity
        // check must run before this call.
        this.userProjects.DataSource = dalUserProject.GetUserProjects(accountTokenUnEncrypted, out returnCode);
        this.userProjects.DataBind();
    }

    override protected void OnInit(EventArgs e)
    {

        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        // InitializeComponent sets the page ID before base.OnInit raises Init.
        base.OnInit(e);
    }


    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.ID = "KeyInitializationForm";

    }

    private Guid _installationID = Guid.Empty;

    private bool IsValidPostFormat()
    {
        try
        {
            // A missing or malformed installationID makes the Guid constructor throw, which ends
            // in the catch and returns false.
            this._installationID = new Guid(Request.Params["installationID"]);

            string errorMessage = null;

            // Unlike ViewImages, this check has no session fallback: the token must come with the
            // request.
            if (TokenHelper.CheckToken(Request.Params["token"], this._installationID , out this.accountTokenUnEncrypted, out errorMessage, false) != ReturnCodes._SUCCESS)
            {
                return false;
            }

            // The session is written only after the token passes, so a rejected request leaves
            // earlier session values in place.
            Session["installationID"] = this._installationID;
            Session["token"] = Request.Params["token"];

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0);
            }
            catch
            {
            }
            return false;
        }
    }

    public void userProjects_Command(Object sender, DataGridCommandEventArgs e)
    {            
        // The first grid cell is taken to hold the project id and is placed in the query string
        // unchanged.
        string pId = e.Item.Cells[0].Text;
        Response.Redirect(@"EditItem.aspx?id=" + pId);
    }

    protected void userProjects_SelectedIndexChanged(object sender, EventArgs e)
    {

    }

}
