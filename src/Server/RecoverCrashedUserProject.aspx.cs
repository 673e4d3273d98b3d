/*
 * Accepts an uploaded project XML file, optionally gzip-compressed, and asks the data layer to
 * recover a crashed project from it for the token's account. The reply is the recovered project
 * serialised into the result XML. Page_Load validates the installation ID and token through
 * IsValidPostFormat, which sets accountTokenUnEncrypted. It then reads the projectXML file,
 * decodes it to text and passes it to RecoverUserProject, whose return value becomes resultXML.
 * The finally block writes resultXML on every path.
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
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;

namespace Server
{
    public class RecoverCrashedUserProject : System.Web.UI.Page
    {
        #region [Local variables]
        /// <summary>
        /// Filled by CheckToken in IsValidPostFormat. RecoverUserProject reads its accountID, so
        /// validation must succeed before that call.
        /// </summary>
        AccountToken accountTokenUnEncrypted;
        private Guid _installationID = Guid.Empty; // installationID passed on querystring or argument
        /// <summary>
        /// On the validation-failure path Page_Load builds no reply of its own, so what gets
        /// written is whatever CheckToken placed here.
        /// </summary>
        private String resultXML = string.Empty;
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
            System.Int64 queryPerfCounter1 = 0;
            System.Int64 queryPerfCounter2 = 0;
            Response.ContentType = "text/xml";

            try
            {
                // Starts a stop watch
                QueryPerformanceCounter(ref queryPerfCounter1);

                MonitoringClass monitoringCounter = new MonitoringClass();
                monitoringCounter.ProjectRecoverCall();


                #region [Comments]

                if (!IsValidPostFormat())
                {
                    try
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "RecoverUserProject.Page_Load: invalid post format: <" + Request.RawUrl + ">", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT);
                    }
                    catch { }
                    return;
                }


                // Request.Files returns null when no projectXML part was posted. The ContentLength
                // access then throws, and the catch replies InvalidFileUpload.
                System.Web.HttpPostedFile projectXMLFile = Request.Files["projectXML"];

                Byte[] projectXmlBuffer = new Byte[projectXMLFile.ContentLength];

                projectXMLFile.InputStream.Read(projectXmlBuffer, 0, projectXmlBuffer.Length);

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();

                // The request's Content-Encoding header decides decompression, and only the exact
                // value gzip triggers it. Otherwise the bytes are decoded as UTF-8.
                string xmlContent = (Request.Headers["Content-Encoding"] == "gzip") ?
                    Core.Helpers.CompressHelper.GZipDecompressToString(projectXmlBuffer, Core.Helpers.CompressHelper.TextEncoding.UTF8) :
                    encoding.GetString(projectXmlBuffer);

                resultXML = RecoverUserProject(xmlContent);

                monitoringCounter.ProjectRecoverSuccessCall();

                // Stop the stop watch
                QueryPerformanceCounter(ref queryPerfCounter2);
                // The difference is raw performance-counter ticks, measured only on the successful
                // path.
                monitoringCounter.ProjectRecoverResponseTime((queryPerfCounter2 - queryPerfCounter1));

                #endregion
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
        }

        private string RecoverUserProject(string xmlContent)
        {
            DALUserProject dalUserProject = new DALUserProject();
            string resultXML = string.Empty;

            //FirstRecover the project
            VellevanX.Core.Schemas.PublishedUserProject.PublishedUserProject publishedProject = dalUserProject.RecoverCrashedProject(accountTokenUnEncrypted.token.accountID, xmlContent);

            // A null result from RecoverCrashedProject gives an InvalidFileUpload reply rather
            // than an exception.
            if (publishedProject != null)
            {
                System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(VellevanX.Core.Schemas.PublishedUserProject.PublishedUserProject));
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                // Unlike GetProjectPublished, this writer keeps the XML declaration and the
                // serializer's default namespaces.
                System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(memoryStream, System.Text.Encoding.UTF8);
                xmlTextWriter.Namespaces = true;
                ser.Serialize(xmlTextWriter, publishedProject);
                xmlTextWriter.Close();
                memoryStream.Close();

                // GetBuffer returns the whole internal array, so the decoded string can hold bytes
                // before the document and zero padding after it.
                string projectXML = System.Text.Encoding.UTF8.GetString(memoryStream.GetBuffer());

                // The first Substring drops everything before the first code-60 character. The
                // second keeps text up to and including the last code-62 character, so trailing
                // buffer padding is removed.
                projectXML = projectXML.Substring(projectXML.IndexOf(System.Convert.ToChar(60)));
                projectXML = projectXML.Substring(0, (projectXML.LastIndexOf(System.Convert.ToChar(62)) + 1));

                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK, projectXML);
            }
            else
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileUpload);
            }

            return resultXML;
        }

        private bool IsValidPostFormat()
        {
            try
            {
                // Convert the string representation of the installationID (passed byt the client) to a Uuid <see cref="Guid"/>
                _installationID = new Guid(Request.Params["installationID"]);

                //FYI : string token returned by this check is encrypted
                if (TokenHelper.CheckToken(Request.Params["token"], _installationID, out accountTokenUnEncrypted, out resultXML, false) != ReturnCodes.OK)
                {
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
                    // This overload also logs the request path and query alongside the exception.
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", Request.Url.PathAndQuery, exc, (int)LogEvents.EXECUTION_EVENT);
                }
                catch { }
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
}
