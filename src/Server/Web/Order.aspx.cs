/*
 * Prepares the order page for one project by writing JavaScript variable statements into literals.
 * These cover the account balance, thumbnail URL, cover, style, order options XML, page count and
 * shipping recipients. When the shopping cart setting is 1, the request is first redirected to the
 * external cart with its parameters passed on. A request carrying orderNumber skips all loading,
 * and one without a token is sent to login. Otherwise IsValidPostFormat parses the ids, token and
 * optional version, and LoadProject and LoadFirstPage fetch either the user's own project or a
 * shared version.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace Server.Web
{
	/// <summary>
	/// Summary description for Order.
	/// </summary>
	public class Order : System.Web.UI.Page
	{
		/// <summary>
		/// Set by IsValidPostFormat and used for the balance, recipient and own-project lookups.
		/// </summary>
		private AccountToken accountTokenUnEncrypted = null;
        protected System.Web.UI.WebControls.Literal thumbnailURL;
        protected System.Web.UI.WebControls.Literal projectStyle;
        private Guid _projectID = Guid.Empty;
        private Guid _installationID = Guid.Empty;
        /// <summary>
        /// Result XML built from a return code when the login checks fail or an exception is
        /// caught.
        /// </summary>
        private string resultXML = string.Empty;
        protected System.Web.UI.WebControls.Literal picabucksBalance;
        /// <summary>
        /// -1 means no version parameter, which selects the user's own project and image; zero or
        /// more selects the shared copy of that version.
        /// </summary>
        private long _version = -1;
        protected System.Web.UI.WebControls.Literal orderOptions;
        protected System.Web.UI.WebControls.Literal projectPages;
        protected System.Web.UI.WebControls.Literal defaultCover;
        /// <summary>
        /// Set when the request carries orderNumber, in which case none of the page data is loaded.
        /// </summary>
        private bool isPaypal = false;
        protected System.Web.UI.WebControls.Literal recipients;
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

		//
		// The page load handler
		//
		protected void Page_Load(object sender, System.EventArgs e)
		{
            long		timerStart = 0;
            long timerEnd = 0;
            if (Pilot.Access["ShoppingCartEnabled"] == "1")
            {
                try
                {
                    // Forwards client, token, installationID, siteID, projectID, sc and version;
                    // only the token is URL-encoded.
                    this.Response.Redirect(Pilot.Access["ShoppingCartURL"] + "?client=" + this.Request.Params["client"] + "&token=" + HttpUtility.UrlEncode(this.Request.Params["token"]) + "&installationID=" + this.Request.Params["installationID"] + "&siteID=" + this.Request.Params["siteID"] + "&projectID=" + this.Request.Params["projectID"] + "&sc=" + this.Request.Params["sc"] + "&version=" + this.Request.Params["version"]);
                }
                catch (ThreadAbortException)
                {
                    // Response.Redirect ends the request by throwing ThreadAbortException, and
                    // rethrowing lets it finish.
                    throw;
                }
            }

            try
            {
                QueryPerformanceCounter(ref timerStart);
                MonitoringClass counter = new MonitoringClass();
                counter.OrderPageCall();
		
                if (this.Request.Params["orderNumber"] != null)
                {
                    isPaypal = true;
                }
                else
                {
                    if (this.Request.Params["token"] == null)//user isn't logged in
                    {
                        // The login return path is this page with web=1 put before the original
                        // query string, URL-encoded as one parameter.
                        this.Response.Redirect(Pilot.Access["LoginURL"] + "?LoginType=Order&installationID=" + this.Request.Params["installationID"] +
                        "&path=" + HttpUtility.UrlEncode(this.Request.Path + "?web=1&" + this.Request.QueryString));
                        HttpContext.Current.ApplicationInstance.CompleteRequest(); 
                    }
                    // Get params values from query string
                    if (!IsValidPostFormat())
                    {
                        Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                        // Server.Transfer throws ThreadAbortException, which the first catch below
                        // rethrows, so nothing after this runs.
                        this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
                    }

                    // Load project
                    Project project = LoadProject();
                    // LoadProject returns null on any failure, and that failure is already logged.
                    if (project == null)
                    {
                        this.Server.Transfer("ErrorPage.aspx?msg=Couldn't find project.");
                    }
                    DALAccount accountData = new DALAccount();
                    double picabucksBalancePublic = accountData.GetAccountPicabucksBalance(accountTokenUnEncrypted.token.accountID);
                    // Two decimals are written, so a balance of 12.5 becomes var picabucksBalance
                    // = 12.50;.
                    this.picabucksBalance.Text = "var picabucksBalance = " + (picabucksBalancePublic.ToString("0.00")) + ";";

                    this.thumbnailURL.Text = "var thumbnailURL = \"" + GetThumbnailURL(project) + "\";";
			        // The cover is encoded as a JavaScript string, while the style and thumbnail
			        // URL are inserted unencoded.
			        this.defaultCover.Text = "var defaultCover = \"" + HttpUtility.JavaScriptStringEncode(project.cover) + "\";";

			        this.projectStyle.Text = "var projectStyle = \"" + project.style.ToString() + "\";";
			        FillDefaultProductOptions(project);
                    FillRecipients();
                }
                counter.OrderPageSuccessCall();
                QueryPerformanceCounter(ref timerEnd);
                counter.OrderPageResponseTime(timerEnd - timerStart);
            }
            catch (ThreadAbortException)
            {
                // Keeps redirects and transfers from being handled by the general catch below.
                throw;
            }
			catch(Exception error)
			{
                try
                {
				    Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
                    // Logging or result building may fail without stopping the transfer to the
                    // error page.
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ErrorInternal);
                }
                catch { }
                // The exception message is URL-encoded and shown by ErrorPage.aspx.
                this.Server.Transfer("ErrorPage.aspx?msg=" + Server.UrlEncode(error.Message));
			}
		}

        /// <summary>
        /// Joins the configured uploadImagePrefix with the first page image's file path. A missing
        /// prefix setting contributes nothing, and an empty string is returned when no page image
        /// loads.
        /// </summary>
        private string GetThumbnailURL(Project project)
        {
            
			UserImage page = LoadFirstPage(project);
            return page == null ? String.Empty : Core.Helpers.ServerDataCache.Instance.AppValues["uploadImagePrefix"]?.ToString() + page.FilePath;
        }

        private void FillRecipients()
        {
            AccountAddress accountAddress = new AccountAddress();
            // All shipping addresses of the account as XML, encoded as a JavaScript string
            // literal.
            recipients.Text = "var recipientsXML = \"" + HttpUtility.JavaScriptStringEncode(accountAddress.GetAllShippingAddressesXML(accountTokenUnEncrypted.token.accountID)) + "\";";
        }

        private void FillDefaultProductOptions(Project project)
        {
            DALOrder dataOrder = new DALOrder();
            String orderOptionsXML = String.Empty;
            String s3URL = string.Empty;
            // bool.Parse accepts only true or false in any case; other values throw and end at the
            // error page.
            if (bool.Parse(Pilot.Access["useS3"]))
            {
                s3URL = Pilot.Access["S3MDSURL"];
            }
            // Options depend on the project's type, style and spine-text flag, and the XML comes
            // back through the ref parameter.
            dataOrder.GetOrderOptions(project.type, project.style, s3URL, ref orderOptionsXML, DALUserProject.GetSpineTextFlag(project));
            // Empty options are treated as an error, which Page_Load turns into a transfer to the
            // error page.
            if (orderOptionsXML == String.Empty)
            {
                throw new Exception("Order options for project <" + project.id + "> are empty");
            }
            // Only double quotes are escaped before the XML is placed in a JavaScript string.
            this.orderOptions.Text = "var orderOptionsXML = \"" + orderOptionsXML.Replace("\"", "\\\"") + "\";";
            this.projectPages.Text = "var projectPages = " + DALUserProject.GetProjectPageCount(project) + ";";
        }

		private UserImage LoadFirstPage(Project project)
		{
			try
			{
                // An empty page id means the project has no page to use as a thumbnail; the
                // warning reports its page count.
                string pageID = DALUserProject.GetProjectThumbnailPageID(project);
                if (pageID == String.Empty)
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: Can't load first page for project <" + _projectID.ToString("N") + "> since it has only " + project.pages.page.Length + " pages.", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    return null;
                }

				DALUserImage data = new DALUserImage();
				ReturnCodes code = ReturnCodes.ErrorInternal;
                UserImage image = null;
                // Same version switch as LoadProject: the user's own image through the token, or
                // the shared image of that version.
                if (_version < 0)
                {
                    image = data.GetImage(accountTokenUnEncrypted, new Guid(pageID), out code);
                }
                else
                {
                    image = data.GetUserProjectSharedImage(_version, new Guid(pageID), ref code);
                }
				// Any code other than OK yields null, so the thumbnail URL becomes empty.
				if (code != ReturnCodes.OK)
				{
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: load project <" + _projectID.ToString("N") + "> returned " + code, System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
					return null;
				}

                return image;
			}
			catch(Exception error)
			{
				// Errors are logged and turned into null rather than failing the page.
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
				return null;
			}
		}

		/// <summary>
		/// Loads the project by its id in N format. With no version given, it loads the user's own
		/// project through the token; otherwise it loads the shared copy of that version. It
		/// returns null after logging on a non-OK code or an exception.
		/// </summary>
		private Project LoadProject()
		{
			try
			{
                DALUserProject data = new DALUserProject();
				ReturnCodes code = ReturnCodes.ErrorInternal;
                Project project = null; 
                if (_version < 0)
                {
                    project = data.GetUserProjectXML(accountTokenUnEncrypted, _projectID.ToString("N"), ref code);
                }
                else
                {
                    project = data.GetUserProjectSharedXML(_version, _projectID.ToString("N"), ref code);
                }
                if (code != ReturnCodes.OK)
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Order: load project <" + _projectID.ToString("N") + "> returned " + code, System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    return null;
                }
                return project;
			}
			catch(Exception error)
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
				return null;
			}
		}

		//
		// IsValidPostFormat()
		//
		private bool IsValidPostFormat()
		{
			try
			{
				// projectID and installationID must be GUIDs; a missing or malformed value throws
				// and the method returns false.
				_projectID = new Guid(Request.Params["projectID"]);
				_installationID = new Guid(Request.Params["installationID"]);
				accountTokenUnEncrypted = VellevanX.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
				if (accountTokenUnEncrypted == null)
				{
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ErrorLogin);
					return false;
				}
				// A token with no installation id passes this check; otherwise the id must match
				// the installationID parameter in N format.
				if ((accountTokenUnEncrypted.token.installationID != null) && (accountTokenUnEncrypted.token.installationID != _installationID.ToString("N")))
				{
					resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ErrorLogin);
					return false;
				}
                // version is optional; a non-numeric value throws and fails the whole check.
                if (Request.Params["version"] != null && Request.Params["version"] != string.Empty)
                {
                    _version = long.Parse(Request.Params["version"]);
                }
				return true;
			}
			catch (Exception error)
			{
                try
                {
                    Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
                }
                catch { }
				return false;
			}
		}
	} // class
} // namespace
