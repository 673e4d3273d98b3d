/*
 * Renders the print-ordering page by writing JavaScript variable declarations into Literal
 * controls for the page script: balance, cover, style, order options, page count, page XML,
 * thumbnail URL and shipping addresses. When ShoppingCartEnabled is 1, the request is redirected
 * to the cart with the same parameters instead. Otherwise Page_Load runs IsValidPostFormat, which
 * fills the private fields that LoadProject and the Fill methods read, so it must come first. A
 * request carrying orderNumber skips all of this. Failures transfer to ErrorPage.aspx with a
 * message, and timings go to MonitoringClass.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web;


using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace Server.Web
{
    public partial class OrderPrints : System.Web.UI.Page
    {
        // USE THIS METHOD TO TEST PERFORMANCE
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        /// <summary>
        /// Set by IsValidPostFormat from projectID. LoadProject formats it with N, which gives 32
        /// hex digits without hyphens.
        /// </summary>
        private Guid _projectID = Guid.Empty;
        private Guid _installationID = Guid.Empty;
        /// <summary>
        /// Stays -1 when no version parameter is given, which makes LoadProject load the account's
        /// own project. Any value of zero or more loads the shared copy of that version instead.
        /// </summary>
        private long _version = -1;
        private string resultXML = String.Empty;
        /// <summary>
        /// Set by IsValidPostFormat. LoadProject, FillRecipients and FillDefaultProductOptions read
        /// its account ID, so they must run after validation succeeds.
        /// </summary>
        private AccountToken accountTokenUnEncrypted;
        private bool isPaypal = false; // everything is the same as Order Prints except that we don't authenticate anything

        protected void Page_Load(object sender, EventArgs e)
        {
            // These are raw QueryPerformanceCounter ticks, and their difference is what
            // MonitoringClass receives as the response time.
            long InitialPerf = 0;
            long FinalPerf = 0;

            //Shopping cart enabled:  time to redirect and leave this crumby screen behind
            if (Pilot.Access["ShoppingCartEnabled"] == "1")
            {
                try
                {
                    // Response.Redirect ends the request by throwing ThreadAbortException, which
                    // is rethrown so the redirect completes. Only the token is URL-encoded; the
                    // other parameters pass through as received.
                    Response.Redirect(Pilot.Access["ShoppingCartPrintsURL"] + "?client=" + Request.Params["client"] +
                                       "&token=" + HttpUtility.UrlEncode(Request.Params["token"]) + "&installationID=" + Request.Params["installationID"] +
                                       "&siteID=" + Request.Params["siteID"] + "&projectID=" + Request.Params["projectID"] +
                                       "&sc=" + Request.Params["sc"]);
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
            }

            try
            {
                QueryPerformanceCounter(ref InitialPerf);


                MonitoringClass MC = new MonitoringClass();
                MC.OrderPrintsPageCall();

                if (Request.Params["orderNumber"] != null) // we are returning from paypal
                {
                    isPaypal = true;
                }
                else
                {
                    // no login
                    if (Request.Params["token"] == null)
                    {
                        // Sends a request without a token to the login page. The return path
                        // points back here with web=1 placed ahead of the original query string.
                        Response.Redirect(Pilot.Access["LoginURL"] + "?LoginType=Order" +
                                                    "&installationID=" + Request.Params["installationID"] +
                                                    "&path=" + System.Web.HttpUtility.UrlEncode(Request.Path + "?web=1&" + Request.QueryString));
                        System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
                    }


                    // check the customer account

                    // unpack the token 
                    if (!this.IsValidPostFormat())
                    {
                        VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                            "Order: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                        // Server.Transfer ends this page by throwing ThreadAbortException, which
                        // the first catch below rethrows, so the steps after it do not run.
                        this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
                    }

                    // load the project
                    VellevanX.Core.Schemas.UserProject.Project project = LoadProject();
                    if (project == null)
                    {
                        this.Server.Transfer("ErrorPage.aspx?msg=Couldn't find project.");
                    }

                    DALAccount dalAccount = new DALAccount();
                    // Formatted with two decimals, so a balance of 12.5 gives var priberoBalance =
                    // 12.50;.
                    double balance = dalAccount.GetAccountPriberoBalance(this.accountTokenUnEncrypted.token.accountID);
                    this.priberoBalance.Text = "var priberoBalance = " + balance.ToString("0.00") + ";";


                    // JavaScriptStringEncode escapes quotes and control characters so the cover
                    // text fits inside a double-quoted script string.
                    this.defaultCover.Text = "var defaultCover = \"" + System.Web.HttpUtility.JavaScriptStringEncode(project.cover) + "\";";
                    this.projectStyle.Text = "var projectStyle = \"" + project.style.ToString() + "\";";
                    this.FillDefaultProductOptions(project);
                    this.FillRecipients();
                }

                // Success and response time are recorded for both the orderNumber return and the
                // normal path.
                MC.OrderPrintsPageSuccessCall();
                QueryPerformanceCounter(ref FinalPerf);
                MC.OrderPrintsPageResponseTime(FinalPerf - InitialPerf);

            }
            catch (System.Threading.ThreadAbortException) // need to explicitly rethrow this exception since we have a generic "catch (Exception x)" below
            {
                throw;
            }
            catch (Exception x)
            {
                try  // wrap the logging because this is a small page and if it fails the user gets to see a big ugly message
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, x,
                        (int)LogEvents.EXECUTION_EVENT, 0);

                    // build the result XML
                    resultXML = VellevanX.Core.ReturnCodesHelper.BuildResultXML(
                        VellevanX.Core.ReturnCodes.UNDEFINED_ERROR);
                }
                catch
                {
                }
                // The exception message is URL-encoded into the error page's query string. This
                // transfer happens even when the logging above failed.
                this.Server.Transfer("ErrorPage.aspx?msg=" + Server.UrlEncode(x.Message));
            }
        }

        /// <summary>
        /// Embeds all of the account's shipping addresses as XML in an escaped script string named
        /// recipientsXML.
        /// </summary>
        private void FillRecipients()
        {
            AccountAddress accountAddress = new AccountAddress();
            this.recipients.Text = "var recipientsXML = \"" +
                                System.Web.HttpUtility.JavaScriptStringEncode(accountAddress.GetAllShippingAddressesXML(this.accountTokenUnEncrypted.token.accountID)) + "\";";
        }


        /// <summary>
        /// Needs accountTokenUnEncrypted to be set. The S3MDSURL setting is passed as the metadata
        /// URL only when useS3 parses as true, and an empty URL otherwise; bool.Parse throws if
        /// useS3 is not a boolean string. An empty options result is thrown as an error, which
        /// reaches Page_Load's catch.
        /// </summary>
        private void FillDefaultProductOptions(VellevanX.Core.Schemas.UserProject.Project project)
        {
            DALOrder dalOrder = new DALOrder();
            string xml = string.Empty;
            string mdsUrl = string.Empty;
            if (bool.Parse(Pilot.Access["useS3"]))
            {
                mdsUrl = Pilot.Access["S3MDSURL"];
            }

            //Build the Product Options XML
            dalOrder.GetOrderOptions(project.type, project.style, mdsUrl, ref xml, 0);
            if (xml == string.Empty) throw new Exception("Order options for project <" + project.id + "> are empty");

            // Each double quote becomes backslash-quote so the XML fits inside the double-quoted
            // script string.
            this.orderOptions.Text = "var orderOptionsXML = \"" + xml.Replace("\"", "\\\"") + "\";";

            // active pages 
            this.projectPages.Text = "var projectPages = " + DALUserProject.GetProjectPageCount(project) + ";";

            // active pages  XML
            string baseURL = string.Empty;
            // GetProjectPages also fills baseURL through ref, so the thumbnail URL line must come
            // after this one. The value sits in single quotes, and JavaScriptStringEncode escapes
            // both kinds of quote.
            this.projectPagesXML.Text = "var projectPagesXML = '" + System.Web.HttpUtility.JavaScriptStringEncode(DALUserProject.GetProjectPages(project, accountTokenUnEncrypted.token.accountID, ref baseURL)) + "';";
            this.thumbnailURL.Text = "var thumbnailURL = \"" + baseURL + "\";";
        }

        /// <summary>
        /// Returns null if something goes wrong.
        /// </summary>
        private VellevanX.Core.Schemas.UserProject.Project LoadProject()
        {
            // The loader is chosen by _version: the account's own project when it is negative, the
            // shared version otherwise. Any result other than SUCCESS, or any exception, is logged
            // and gives null.
            try
            {
                DALUserProject dalUserProject = new DALUserProject();
                ReturnCodes result = ReturnCodes.UNDEFINED_ERROR;
                VellevanX.Core.Schemas.UserProject.Project project = null;

                if (this._version < 0)
                {
                    project = dalUserProject.GetUserProjectXML(accountTokenUnEncrypted, this._projectID.ToString("N"), ref result);
                }
                else
                {
                    project = dalUserProject.GetUserProjectSharedXML(this._version, this._projectID.ToString("N"), ref result);
                }

                if (result != ReturnCodes.SUCCESS)
                {
                    // couldn't find the requested project
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", 
                        "Order: load project <" + this._projectID.ToString("N") + "> returned " + result, EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    return null;
                }


                return project;
            }  // end try
            catch (Exception e)
            {
                VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name,
                    e, (int)LogEvents.EXECUTION_EVENT, 0);
                return null;
            }
        }

        /// <summary>
        /// Parses projectID and installationID as GUIDs and decrypts the token, storing each in a
        /// field for later steps. A token bound to an installation must match the installationID
        /// parameter in N format, while a token with no installation passes. A missing or malformed
        /// GUID or version is logged and returns false.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try
            {
                // validate project id
                this._projectID = new Guid(Request.Params["projectID"]);

                // validate installation id
                this._installationID = new Guid(Request.Params["installationID"]);

                // unencrypt the token
                this.accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);
                if (this.accountTokenUnEncrypted == null)
                {
                    this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_CUSTOMER_TOKEN);
                    return false;
                }

                // make sure the account is logged into the proper installation
                if (accountTokenUnEncrypted.token.installationID != null && accountTokenUnEncrypted.token.installationID != this._installationID.ToString("N"))
                {
                    this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.INVALID_CUSTOMER_TOKEN);
                    return false;
                }

                // check for version
                if (Request.Params["version"] != null && Request.Params["version"] != String.Empty)
                {
                    // Int64.Parse throws on non-numeric text, and the catch below turns that into
                    // false.
                    _version = Int64.Parse(Request.Params["version"]);
                }

                return true;
            }
            catch (Exception e)
            {
                try
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name,
                        e, (int)LogEvents.EXECUTION_EVENT, 0);
                }
                catch
                {
                }

                return false;
            }
        }
    }
}
