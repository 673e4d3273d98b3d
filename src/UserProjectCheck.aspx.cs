/*
 * Checks a client's stored project against the database and reports which of its asset client IDs
 * are missing. Page_Load first calls IsValidPostFormat, which fills the installation, token,
 * clientID and projectID fields. It then resolves the project owner, loads the stored project XML
 * and its version, and runs the check. Every exit path, including early returns and exceptions,
 * ends in the finally block, which writes resultXML as the whole XML response and ends it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;
using VellevanX.Core.Schemas;

public class UserProjectCheck : System.Web.UI.Page
{
    private Guid _installationID = Guid.Empty;    
    /// <summary>
    /// The value -1 means no projectID was posted, so the caller's own account is treated as the
    /// owner.
    /// </summary>
    private long projectID = -1;
    /// <summary>
    /// Shared by every step. IsValidPostFormat can also set it through the token check, and the
    /// finally block writes whatever it holds last.
    /// </summary>
    private string resultXML = string.Empty;

    /// <summary>
    /// Set only by the token check in IsValidPostFormat. Page_Load reads it only after that check
    /// has passed.
    /// </summary>
    private AccountToken accountTokenUnEncrypted;
    private string clientID;

    protected System.Web.UI.HtmlControls.HtmlForm form1;
    
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";

        try
        {
            var monitor = new MonitoringClass();
            monitor.ProjectCheckCall();

            // The result set here replaces any result that the token check had already written
            // into resultXML.
            if (!IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage(Pilot.Access["applicationName"], "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidPostFormat);
                }
                catch
                {
                }
                // Returning still runs the finally block, so the InvalidPostFormat result is sent.
                return;
            }

            // extract and read project XML
            var userProject = new DALUserProject();
            var retCode = ReturnCodes.Failed;
            // The caller owns the project by default. For an existing project (projectID > 0), the
            // owner is looked up using the caller's account, and a null owner ends the request
            // with Failed.
            var projectOwner = accountTokenUnEncrypted.token.accountID;
            if (projectID > 0)
                projectOwner = userProject.GetUserProjectOwner(projectID, accountTokenUnEncrypted.token.accountID);

            if (projectOwner == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(retCode);
                return;
            }

            int projectVersion = 0;
            // projectVersion and retCode are filled by reference, and both are used by the check
            // below.
            var project = userProject.GetUserProjectXML(projectOwner, clientID, ref projectVersion, ref retCode);
            if (retCode != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(retCode);
                return;
            }

            var missingAssetClientIds = string.Empty;
            var useNewMethod = false;
            try
            {
                // A missing or non-boolean setting throws, so the check falls back to the older
                // method.
                useNewMethod = bool.Parse(Pilot.Access["CheckMissingAssetsMethodWithTable"]);
            }
            catch (Exception ex)
            {
                useNewMethod = false;
            }

            // check project with DB
            if (!userProject.CheckUserProject(projectOwner, project, projectVersion, useNewMethod, ref missingAssetClientIds, ref retCode))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(retCode);
                return;
            }
            else
            {
                // On success, the missing asset client IDs are passed as the result payload.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, missingAssetClientIds);
            }

            // Success metrics are recorded only on this path. Every early return skips them.
            monitor.ProjectCheckSuccessCall();
            monitor.ProjectCheckResponseTime(monitor.ElapsedTicks());
            return;
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException(Pilot.Access["applicationName"], ex);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Failed);
            }
            catch
            {
            }
            return;
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    /// <summary>
    /// Reads and validates the request parameters in this order: installationID, token, clientID,
    /// then an optional projectID. Any parse failure, such as a malformed Guid or a non-numeric
    /// projectID, is caught and logged, and the method returns false.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            string varValue = string.Empty;

            varValue = Request.Params["installationID"];
            if (varValue == null || varValue == string.Empty)
            {
                return false;
            }
            _installationID = new Guid(Request.Params["installationID"]);

            // The token is checked against the posted installation ID. On failure, CheckToken may
            // already have written an error result into resultXML.
            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.Success)
            {
                return false;
            }

            varValue = Request.Params["clientID"];
            if (varValue == null || varValue == string.Empty)
            {
                return false;
            }
            clientID = varValue;

            // This is reset so that a missing or empty projectID always means a new or unowned
            // project.
            projectID = -1;
            varValue = Request.Params["projectID"];
            if (varValue != null && varValue != string.Empty)
            {
                projectID = long.Parse(Request.Params["projectID"]);
            }

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException(Pilot.Access["applicationName"], ex);
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// Builds the cache path and file name for a client project from the configured global cache
    /// directory, the Guid in "N" form, the installation and the account. It creates the directory
    /// if needed and returns only the file name.
    /// </summary>
    private string GetUploadFilename(Guid id)
    {
        string cacheDir = Pilot.Access["globalCacheDirectory"];
        string filename = string.Empty;
        string path = string.Empty;
        FilesHelper.GetFilePath(cacheDir, id.ToString("N"), FileTypes.ClientProject, _installationID, accountTokenUnEncrypted.token.accountID, out path, out filename);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return filename;
    }

    /// <summary>
    /// Runs InitializeComponent before base initialisation, following the usual Web Forms order.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
}
