/*
 * Serves a share's project as XML. The response is a `SharedProject` element with one `page` entry
 * per preview image, wrapped by `ReturnCodesHelper.BuildResultXML` with a success or fail code.
 * `Page_Load` first calls `IsValidPostFormat`, which fills `projectID` and `sharePK` from the
 * request parameters; the data-access calls depend on those two fields. Loading falls back through
 * validated, unvalidated and old-format project data, and the path taken sets `newFormat`. Every
 * outcome, including an invalid request or an exception, stores its reply in `resultXML`, and the
 * `finally` block writes that reply as the whole response.
 */
using System;
using Amazon;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using System.Xml.Linq;
using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using System.Runtime.InteropServices;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Schemas.RendererProject;

namespace Server.Mobile
{ 
    public partial class GetShareXML : System.Web.UI.Page
    {
        /// <summary>
        /// Stays true unless only the old-format lookup succeeds; it then chooses between the old
        /// and the new preview-path lookup.
        /// </summary>
        private bool newFormat = true;
        private string projectID = string.Empty;
        /// <summary>
        /// Stays -1 when the request carries no `version` parameter.
        /// </summary>
        private long sharePK = -1;       
        private UserProjectCollateral projectCollateral;
        /// <summary>
        /// Shared between the `try` and `finally` blocks of `Page_Load`; every branch assigns it
        /// before the `finally` block sends it.
        /// </summary>
        private string resultXML = string.Empty;

        /// <summary>
        /// Binds the Windows high-resolution counter, which writes its current count into the
        /// `ticks` argument.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref Int64 ticks);
        protected void Page_Load(object sender, EventArgs e)
        {
            long startTicks = 0;

            Response.ContentType = "text/xml";

            try
            {
                // The counter is read at the start but startTicks is not used again in this
                // method.
                QueryPerformanceCounter(ref startTicks);

                MonitoringClass monitorClass = new MonitoringClass();
                // Runs before validation, so requests that are later rejected also pass through
                // it.
                monitorClass.ProjectViewCall();

                if (!IsValidPostFormat())
                {
                    // Logging sits in its own `try` so that a logging failure cannot stop the fail
                    // reply from being built.
                    try
                    {
                        SystemEventLog.WriteMessage("Vellevan Server, Version " + VellevanServerVersion.Version,
                                "GetShareXML.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, LogEvent.GetShareXML, (short)ServiceEventCategory.Mobile);
                    }
                    catch { }

                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Fail);
                    return;
                }

                DALUserProject dalUserProject = new DALUserProject();
                
                ReturnCodes retCode = ReturnCodes.Fail;                

                // Three attempts in order: validated new format, then unvalidated new format, then
                // old format. Each later attempt runs only if the previous one did not return
                // `Success`.
                projectCollateral = dalUserProject.GetUserProjectRendererXML(projectID, sharePK, out retCode, true);
                
                // try without validation
                if (retCode != ReturnCodes.Success)
                {
                    projectCollateral = dalUserProject.GetUserProjectRendererXML(projectID, sharePK, out retCode, false);                    
                }

                // try old format
                if (retCode != ReturnCodes.Success)
                {
                    projectCollateral = dalUserProject.GetOldUserProjectRendererXML(projectID, out retCode);
                    newFormat = false;
                }

                if (retCode != ReturnCodes.Success)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Fail);
                    return;
                }

                // Appends a trailing slash so that page filenames can be concatenated directly
                // onto the path.
                string projectPreviewPath = (newFormat ? dalUserProject.GetProjectPreviewPath(projectID, sharePK, true) : dalUserProject.GetOldProjectPreviewPath(projectID)) + "/";
                double ratio = -1;

                // Used only when the project data carries no ratio of its own. Otherwise `ratio`
                // keeps -1 and the attribute takes `projectCollateral.ratio`.
                if (!projectCollateral.ratioSpecified)
                {
                    ratio = dalUserProject.GetUserProjectSharedAspectRatio(sharePK);
                }

                UserProjectShared shared = dalUserProject.GetUserProjectShared(sharePK, out retCode);
                if(retCode != ReturnCodes.Success)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Fail);
                    return;
                }

                // The owner's project is looked up through the share's client and user IDs; only
                // its XML version is used here.
                UserProject userProject = dalUserProject.GetUserProject(shared.ClientID, shared.UserID);

                S3Helper s3 = new S3Helper(Pilot.Access["webviewBucket"],
                                           false,
                                           null,
                                           accessKey: "",
                                           accessSecret: "");

                // Null text fields become empty strings, so every attribute is present in the
                // output.
                XElement project = new XElement("SharedProject",
                        new XAttribute("numPages", projectCollateral.numPages),
                        new XAttribute("title", projectCollateral.title ?? string.Empty),
                        new XAttribute("style", projectCollateral.style ?? string.Empty),
                        new XAttribute("subtype", projectCollateral.subtype ?? string.Empty),
                        new XAttribute("cover", projectCollateral.cover ?? string.Empty),
                        new XAttribute("theme", projectCollateral.theme ?? string.Empty),
                        new XAttribute("ratio", projectCollateral.ratioSpecified ? projectCollateral.ratio : ratio),
                        new XAttribute("xmlVersion", userProject.ProjectXMLVersion));				       			                

                XElement pages = new XElement("pages");
                
                foreach (string pageFilename in projectCollateral.items.filename)
                {
                    string imageURL = "https://s3.amazonaws.com/" + Pilot.Access["webviewBucket"] + "/" + projectPreviewPath + pageFilename;

                    // When the project has no stored ratio, the plain URL is replaced by a signed
                    // URL for the same key.
                    if (!projectCollateral.ratioSpecified)
                        imageURL = s3.GetSignedURL(projectPreviewPath + pageFilename, false, 1440);

                    pages.Add(new XElement("page", new XAttribute("filename", pageFilename), new XAttribute("url", imageURL)));
                }

                project.Add(pages);

                string xml = project.ToString();

                // The serialized project becomes the payload of a `Success` result envelope.
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, xml); 
            }
            catch (Exception ex)
            {
                try
                {
                    SystemEventLog.WriteException("Vellevan Server, Version " + VellevanServerVersion.Version, ex, LogEvent.GetShareXML, (short)ServiceEventCategory.Mobile);
                }
                catch { }

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Fail);
            }
            finally
            {
                // Clears any output already buffered so that the result XML is the only body sent.
                // This also runs after the early returns.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }
        }
        /// <summary>
        /// Returns true only when `clientID` is present and parses as a GUID. As side effects it
        /// sets `projectID` and, if `version` is given, `sharePK`.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try
            {
                string indataString = string.Empty;
                indataString = Request.Params["clientID"];

                if (!string.IsNullOrWhiteSpace(indataString))
                {
                    // The "N" format gives 32 hex digits with no hyphens or braces.
                    projectID = (new Guid(indataString)).ToString("N");                    
                }

                indataString = Request.Params["version"];

                if (!string.IsNullOrWhiteSpace(indataString))
                {
                    // A non-numeric or overflowing `version` throws here and ends up in the catch,
                    // which returns false.
                    sharePK = long.Parse(indataString);
                }
                
                // `version` is optional, but a missing or blank `clientID` leaves `projectID`
                // empty and rejects the request.
                if (string.IsNullOrEmpty(projectID))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    SystemEventLog.WriteException("Vellevan Server, Version " + VellevanServerVersion.Version, ex, LogEvent.GetShareXML, (short)ServiceEventCategory.Mobile);
                }
                catch { }
                return false;
            }
        }
    }
}
