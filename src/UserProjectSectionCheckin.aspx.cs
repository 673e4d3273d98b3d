/*
 * Checks a project section back in for the caller's account. IsValidPostFormat parses the
 * installation id and checks the token. It also reads projectID, the section Guid and the optional
 * overrideOwner flag. Page_Load passes these to DALUserProject, which answers through a ref return
 * code. SUCCESS produces a plain success reply and records the success count and elapsed ticks,
 * while any other code is returned unchanged. The finally block writes resultXML as the whole body
 * on every path.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.IO;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;

using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;

public class UserProjectSectionCheckin : System.Web.UI.Page
{
    /// <summary>
    /// Installation id in N format (32 hex digits, no hyphens), passed as is to the DAL.
    /// </summary>
    private string _installationID = string.Empty;
    /// <summary>
    /// Parsed from projectID, and defaults to 0 until validation sets it.
    /// </summary>
    private Int64 projectID;
    /// <summary>
    /// Section id normalised to N format, so every accepted Guid spelling reaches the DAL
    /// identically.
    /// </summary>
    private string sectionID = string.Empty;
    private string resultXML = string.Empty;
    private AccountToken accountTokenUnEncrypted;
    /// <summary>
    /// True only when overrideOwner is exactly "1". Any other value, or a missing parameter, leaves
    /// it false.
    /// </summary>
    private bool bOverrideOwner = false;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    

    /// <summary>
    /// Reads the high-resolution performance counter. Elapsed time is the difference of two
    /// readings, in counter ticks.
    /// </summary>
    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);


    protected void Page_Load(object sender, EventArgs e)
    {

        long ticks0 = 0;
        long ticks1 = 0;

        Response.ContentType = "text/xml";

        try
        {
            QueryPerformanceCounter(ref ticks0);            

            MonitoringClass monitoring = new MonitoringClass();
            monitoring.ProjectSectionCheckinCall();

            if (!IsValidPostFormat())
            {
                try
                {
                    SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                     "FileUpload.Page_Load: invalid post format: <" + Request.Path + ">",
                        System.Diagnostics.EventLogEntryType.Warning,
                        (int)LogEvents.EXECUTION_EVENT,
                        (short)0
                        );
                    // Keeps CheckToken's error XML when present, and otherwise uses UNKNOWN_ERROR.
                    if (String.IsNullOrEmpty(resultXML))
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UNKNOWN_ERROR);
                }
                catch { }
                return;
            }

            /*
             * 
             * Invocation Event
             */
            ReturnCodes returnCode = ReturnCodes.UNKNOWN_ERROR;
            // The return code above starts as UNKNOWN_ERROR, so the DAL must set SUCCESS. The
            // override flag is passed last, after the ref code.
            DALUserProject dalUserProject = new DALUserProject();
            dalUserProject.UserProjectSectionCheckin(accountTokenUnEncrypted.token.accountID,
                projectID,
                _installationID,
                sectionID,
                ref returnCode,
                bOverrideOwner);
            // Failure codes return here and skip the success counter and timing.
            if (returnCode != ReturnCodes.SUCCESS)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(returnCode);
                return;
            }
            monitoring.ProjectSectionCheckinSuccessCall();
            QueryPerformanceCounter(ref ticks1);
            monitoring.ProjectSectionCheckinResponseTime(ticks1 - ticks0);
           

            /*
             * 
             * At the this point every thing so far so good let's send the final result back to iPhone
             */
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS);
            return;

        }
        catch (Exception ex)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                    ex,
                   (int)LogEvents.EXECUTION_EVENT,
                   (short)0);

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UNKNOWN_ERROR);
            }
            catch { }
            return;
        }
        finally
        {
            // Clear discards earlier buffered output, so the body is exactly resultXML. End then
            // stops the page.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

 
    
    
    private bool IsValidPostFormat()
    {
        try
        {

            string value = string.Empty;
            value = Request.Params["installationID"];
            // A missing or empty installationID rejects the post before parsing.
            if (value == null || value == string.Empty)
            {
                return false;

            }
            // Normalises to N format. A malformed value throws into the catch.
            _installationID = new Guid(Request.Params["installationID"]).ToString("N");


            // Only the token parameter is read, and it is checked against this installation with
            // the last argument false.
            if (TokenHelper.CheckToken(Request.Params["token"], new Guid(_installationID), out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.SUCCESS)
                return false;


            value = Request.Params["projectID"];
            if (value == null || value == string.Empty)
            {
                return false;

            }
            // Int64.Parse throws on non-numeric or out-of-range text, which the catch reports as
            // an invalid post.
            projectID = Int64.Parse(value);

            value = Request.Params["sectionID"];
            if (value == null || value == string.Empty)
            {
                return false;

            }
            // Any spelling the Guid constructor accepts, with or without hyphens or braces,
            // becomes the same N string. A bad value throws into the catch.
            sectionID = new Guid(value).ToString("N");

            try
            {
                // The comparison is exact and case-sensitive, so values such as "true" or " 1" do
                // not set the flag.
                if (Request.Params["overrideOwner"] == "1")
                    bOverrideOwner = true;
            }
            catch (Exception)
            {
                bOverrideOwner = false;
            }

            return true;
        }
        catch (Exception e)
        {
            try
            {
                SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                    e,
                    (int)LogEvents.EXECUTION_EVENT,
                    (short)0);
            }
            catch { }
            return false;
        }
    }

    #region Web Form Designer generated code
    /// <summary>
    /// InitializeComponent is empty, so this override only passes through to base.OnInit.
    /// </summary>
    override protected void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        base.OnInit(e);
    }
    
    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {    

    }
    #endregion
}
