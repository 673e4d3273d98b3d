/*
 * Receives a project XML upload, which may be gzip-compressed, and commits it to the database for
 * the owning account. IsValidPostFormat sets the installation, flag and projectID fields and
 * checks the token. Page_Load then decodes the posted file and calls UpdateDatabase, which writes
 * the committed key back into projectID. The reply carries that projectID. If anything throws, the
 * decoded XML is saved to a failure file and Failed is returned. The finally block always writes
 * resultXML.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Core.Helpers;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;
using VellevanX.Core.Schemas;

public class UserProjectUpload : System.Web.UI.Page
{
    [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    private Guid _installationID = Guid.Empty;    
    private long projectID = -1;
    private string resultXML = string.Empty;

    private AccountToken accountTokenUnEncrypted;

    /// <summary>
    /// These three flags are true only when their parameter (aa, ar, publish) is exactly "1". They
    /// are passed unchanged to the commit.
    /// </summary>
    private bool _accessAnyWhere;
    private bool _advisorRole;
    private bool _autoPublish;
    
    protected void Page_Load(object sender, EventArgs e)
    {
        long start = 0;
        long end = 0;

        Response.ContentType = "text/xml";
        // This is declared outside the try so that the catch can save whatever XML was decoded
        // before a failure. It is empty if the failure came earlier.
        var xml = string.Empty;

        try
        {
            // log performance start counter
            QueryPerformanceCounter(ref start);

            var perf = new MonitoringClass();
            perf.ProjectUploadCall();

            if (!IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                }
                catch
                {
                }
                return;
            }

            // extract and read project XML
            var postedXMLFile = Request.Files["projectXML"];
            var bytes = new byte[postedXMLFile.ContentLength];
            postedXMLFile.InputStream.Read(bytes, 0, bytes.Length);
            var utf = new UTF8Encoding();
            
            // With a gzip Content-Encoding header the bytes are decompressed as UTF-8 text.
            // Otherwise they are decoded directly as UTF-8.
            xml = Request.Headers["Content-Encoding"] == "gzip"
                ? CompressHelper.GZipDecompressToString(bytes, CompressHelper.TextEncoding.Utf8)
                : utf.GetString(bytes);

            var md5 = new MD5CryptoServiceProvider();
            var data = md5.ComputeHash(bytes);

            var sBuilder = new StringBuilder(data.Length);
            for (int i = 0; i < data.Length; ++i)
            {
                sBuilder.Append(data[i].ToString("X2"));
            }

            var retCode = ReturnCodes.Failed;
            var versionID = string.Empty;
            // update DB
            UpdateDatabase(xml, ref projectID, out versionID, out retCode);

            // These metrics are recorded whenever UpdateDatabase returns without throwing, even if
            // retCode is not Success.
            perf.ProjectUploadSuccessCall();
            QueryPerformanceCounter(ref end);
            perf.ProjectUploadResponseTime(end - start);

            var sbResult = new StringBuilder();
            sbResult.Append("<projectID>");
            sbResult.Append(projectID);
            sbResult.Append("</projectID>");
            if (versionID != string.Empty)
            {
                sbResult.Append("<versionID>");
                sbResult.Append(versionID);
                sbResult.Append("</versionID>");
            }
            // The reply uses the commit's own return code, which may be a failure, with the
            // projectID element attached.
            resultXML = ReturnCodesHelper.BuildResultXML(retCode, sbResult.ToString());

            return;
        }
        catch (Exception ex)
        {
            try
            {
                // The failing XML is saved to a file, and the file name is logged with the URL and
                // the exception.
                string failedProjectFile = DALUserProject.SaveFailedUserProject(xml);
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Failed);
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "URL <" + Request.RawUrl + "> saved to File <" + failedProjectFile + ">", ex);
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
    /// Resolves the owner, parses the XML into a Project, clears any cached copy for that owner and
    /// project id, and then commits. userProjectPK aliases the projectID field, so the commit's
    /// output key lands in that field.
    /// </summary>
    private void UpdateDatabase(string xmlContent, ref long userProjectPK, out string versionID, out ReturnCodes returnCode)
    {
        var userProject = new DALUserProject();
        var projectOwner = accountTokenUnEncrypted.token.accountID;

        returnCode = ReturnCodes.Failed;
        versionID = string.Empty;

        // find project owner
        if (projectID > 0)
            projectOwner = userProject.GetUserProjectOwner(projectID, accountTokenUnEncrypted.token.accountID);

        if (projectOwner == null) return;

        var hashHelper = new HashHelper();
        hashHelper.ComputeHashFromString(xmlContent);
        // A parse failure throws, which sends Page_Load into its catch and failure-file path.
        var project = XMLValidator.FromXML<VellevanX.Core.Schemas.UserProject.Project>(xmlContent, false);

        // The cached copy is purged before the commit so that later reads do not return the old
        // cached project.
        userProject.PurgeCachedProject(projectOwner, project.id);
        userProject.CommitUserProject(project, _accessAnyWhere, _advisorRole, _autoPublish, projectOwner, accountTokenUnEncrypted.token.installationID, out userProjectPK, out returnCode);
    }

    private bool IsValidPostFormat()
    {
        try
        {
            // parameters common to all methods
            try
            {
                // A missing or malformed installationID falls back to the configured installation
                // ID instead of failing.
                _installationID = new Guid(Request.Params["installationID"]);
            }
            catch
            {
                _installationID = new Guid(System.Configuration.ConfigurationManager.AppSettings["vellevanInstallationID"]);
            }

            _accessAnyWhere = Request.Params["aa"] != null && Request.Params["aa"] == "1";
            
            _advisorRole = Request.Params["ar"] != null && Request.Params["ar"] == "1";
            _autoPublish = Request.Params["publish"] != null && Request.Params["publish"] == "1";

            // read optional projectID parameter
            string varValue = Request.Params["projectID"];
            if (!string.IsNullOrEmpty(varValue))
            {
                // A non-numeric projectID throws, and the catch below returns false.
                projectID = long.Parse(varValue);
            }

            // The token is checked last, after all other fields are set. On failure, CheckToken
            // may leave an error result in resultXML.
            if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.Success)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException(Pilot.Access["applicationName"], Request.Url.PathAndQuery, ex);
            }
            catch
            {
            }
            return false;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    private void InitializeComponent()
    {
    }
}
