/*
 * Returns the published metadata of a user's project as XML, wrapped in the result document and
 * gzip-compressed when the client accepts it. IsValidPostFormat parses and normalises the request
 * parameters into the private fields and checks the token. Page_Load then resolves the owning
 * account, fetches the published project from DALUserProject, serialises it to UTF-8 and trims the
 * raw stream buffer down to the document bytes. Validation must come first because every later
 * step reads the fields it sets. All paths end in the finally block, which writes resultXML.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions; // Required for Regex
using System.Web.SessionState;
using System.Security.Cryptography;
using VellevanX.Core;
using System.Diagnostics;
using System.Web.UI.WebControls;
using VellevanX.Core.Logger;
using System.Web;
using System.Text;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;

namespace Server
{
    public class GetProjectPublished : System.Web.UI.Page
    {
        #region [local variables ]
        AccountToken accountTokenUnEncrypted;
        /// <summary>
        /// Required. It is parsed from installationID and passed to CheckToken as the installation
        /// to check the token against.
        /// </summary>
        private Guid _installationID = Guid.Empty; // installationID passed on querystring or argument
        /// <summary>
        /// Stored in 32-digit N format, because the request value is parsed into a Guid and
        /// re-rendered.
        /// </summary>
        private String _clientID = String.Empty; // clientID only or all of the projects. NULL will retrieve all of PublishedUserproject associated with the account passed in the token
        /// <summary>
        /// -1 means no project was named. Only values above 0 trigger the owner lookup in
        /// Page_Load.
        /// </summary>
        private Int64 _projectID = -1;
        /// <summary>
        /// Empty when versionID is missing or not a valid Guid. Page_Load then passes null instead
        /// of the empty string.
        /// </summary>
        private string _versionID = string.Empty;
        private String resultXML = string.Empty;
        /// <summary>
        /// N-format Guid or empty. A malformed clientVersionID throws, so validation fails instead
        /// of falling back to empty.
        /// </summary>
        private String _clientVersionID = string.Empty;
        #endregion

        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Counter variable
        /// </summary>
        /// <param name="ticks">pass by reference, not value</param>
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref Int64 ticks);
        protected void Page_Load(Object sender, EventArgs e)
        {
            #region [Comments]
            Int64 queryPerfCounter1 = 0;
            Int64 queryPerfCounter2 = 0;
            Response.ContentType = "text/xml";

            // The gzip filter is installed before the try block, so the output written in finally
            // also passes through it. The Content-Encoding header tells the client to decompress.
            if (Core.Helpers.CompressHelper.IsGZipSupported(HttpContext.Current.Request.Headers["Accept-Encoding"]))
            {
                Response.Filter = new System.IO.Compression.GZipStream(Response.Filter, System.IO.Compression.CompressionMode.Compress);
                Response.AppendHeader("Content-Encoding", "gzip");
            }

            try
            {
                // Starts a stop watch
                QueryPerformanceCounter(ref queryPerfCounter1);

                MonitoringClass monitoringCounter = new MonitoringClass();
                monitoringCounter.ProjectGetPublishedUserProjectCall();
                if (!IsValidPostFormat())
                {
                    try
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT);
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                    }
                    catch { }
                    return;
                }

                ReturnCodes returnCodes = ReturnCodes.InvalidFileUpload;
                DALUserProject dalUserProject = new DALUserProject();

                string xmlContent = string.Empty;

                //FYI: projectID should be pass if you want to check for a particular project

                //getting proper user account
                string projectAccountID = accountTokenUnEncrypted.token.accountID;
                // Without a project ID the caller's own account is used. With one, the data layer
                // returns the owner as seen from the caller's account, or null.
                if (_projectID > 0)
                {
                    projectAccountID = dalUserProject.GetUserProjectOwner(_projectID, accountTokenUnEncrypted.token.accountID);
                }

                // A null owner returns early with the not-found code.
                if (projectAccountID == null)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
                    return;
                }

                // Get the metadata of the user project <see langword="null"/>
                VellevanX.Core.Schemas.PublishedUserProject.PublishedUserProject publishedUserProject = dalUserProject.GetPublishedProject(projectAccountID,
                    _clientID, _projectID, ((_versionID != String.Empty) ? _versionID : null), _clientVersionID);

                // A null result is not treated as an exception. returnCodes stays
                // InvalidFileUpload and xmlContent stays empty, yet the success counter and timing
                // below are still recorded.
                if (publishedUserProject != null)
                {
                    // Serialize the user Project into XML document
                    System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(VellevanX.Core.Schemas.PublishedUserProject.PublishedUserProject));
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();

                    System.Xml.XmlWriterSettings writerSettings = new System.Xml.XmlWriterSettings();
                    // With no declaration here and an empty prefix mapping below, the serialised
                    // text carries neither an XML declaration nor the serializer's default xsi/xsd
                    // namespace attributes when BuildResultXML wraps it.
                    writerSettings.OmitXmlDeclaration = true;
                    writerSettings.Encoding = System.Text.Encoding.UTF8;

                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(memoryStream, writerSettings);

                    System.Xml.Serialization.XmlSerializerNamespaces ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                    ns.Add("", "");

                    ser.Serialize(writer, publishedUserProject, ns);
                    // Closing the writer flushes its pending output into the memory stream before
                    // the buffer is read.
                    writer.Close();
                    memoryStream.Close();


                    // Get the buffer, it may contain zeroes at the end
                    Byte[] memoryBuf = memoryStream.GetBuffer();

                    // Find the start of the document
                    Int32 iStart = Array.IndexOf(memoryBuf, (Byte)'<');
                    // The document is taken to start at the first '<' byte, which skips any
                    // encoding preamble written ahead of it. If there is no '<', the start falls
                    // back to 0.
                    if (iStart < 0) iStart = 0;

                    // Find the end using zeroes if any
                    Int32 iEnd = Array.IndexOf(memoryBuf, (Byte)0) - iStart;
                    // With no zero byte, IndexOf gives -1 and iEnd goes negative. The count then
                    // falls back to the rest of the array after iStart.
                    if (iEnd <= iStart) iEnd = memoryBuf.Length - iStart;

                    // Make sure to read data from the proper location, terminating at zero if there's one
                    xmlContent = System.Text.Encoding.UTF8.GetString(memoryBuf, iStart, iEnd);
                    returnCodes = ReturnCodes.OK;
                }

                monitoringCounter.ProjectGetPublishedUserProjectSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                monitoringCounter.ProjectGetPublishedUserProjectResponseTime(queryPerfCounter2 - queryPerfCounter1);

                // xmlContent is empty when no published project was found, so only the code is
                // sent.
                resultXML = ReturnCodesHelper.BuildResultXML(returnCodes, xmlContent);
            }
            catch (Exception exc)
            {
                try
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
                }
                catch { }
            }
            finally
            {
                // Clear internal ASP buffers then output your data
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(resultXML);
                Response.End();
            }
            #endregion
        }

        private bool IsValidPostFormat()
        {
            try
            {
                String requestParam = string.Empty;

                /// Convert the string representation of the clientID (passed byt the client) to a Uuid <see cref="Guid"/>
                requestParam = Request.Params["clientID"];
                // clientID is required. A missing or empty value fails at once, and a malformed
                // one throws in the Guid constructor and is caught below.
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    _clientID = new Guid(Request.Params["clientID"]).ToString("N");

                requestParam = Request.Params["versionID"];
                if (requestParam != null && requestParam != string.Empty)
                {
                    try
                    {
                        // Unlike the other parameters, a malformed versionID is tolerated and
                        // simply treated as absent.
                        _versionID = new Guid(Request.Params["versionID"]).ToString("N");
                    }
                    catch (Exception)
                    {
                        _versionID = string.Empty;
                    }
                }

                requestParam = Request.Params["projectID"];
                if (requestParam != null && requestParam != string.Empty)
                    _projectID = Int64.Parse(Request.Params["projectID"]);

                requestParam = Request.Params["installationID"];
                if (requestParam == null || requestParam == string.Empty)
                    return false;
                else
                    _installationID = new Guid(Request.Params["installationID"]);

                _clientVersionID = Request.Params["clientVersionID"] != null && (Request.Params["clientVersionID"] != string.Empty) ?
                                                                        new Guid(Request.Params["clientVersionID"]).ToString("N") : string.Empty;

                ///FYI : string token returned by this check is encrypted
                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.OK)
                {
                    // CheckToken may have put its own reply in resultXML, but Page_Load overwrites
                    // it with InvalidFileUpload.
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                try
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc, (int)LogEvents.EXECUTION_EVENT);
                }
                catch { }
                return false;
            }
        }
    }
}
