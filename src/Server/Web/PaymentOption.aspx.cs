/*
 * Renders the page for choosing or editing a stored payment card. It fills the expiry year list,
 * preselects the month and year, and, when a card label is given, shows that saved card's label
 * and expiry. IsValidPostFormat reads label, isFirst, installationID and token into fields that
 * setFields then uses, so it runs first. An invalid request transfers to ErrorPage.aspx. Other
 * exceptions are logged and the page renders with whatever was already set.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Diagnostics;
using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.Logger;
using System.Data.SqlClient;
using VellevanX.Core.Helpers;
using Aurigma.GraphicsMill;
using Aurigma.GraphicsMill.Transforms;
using System.Runtime.Serialization.Json;
using VellevanX.Core.DataAccessServices;

namespace Server.Web
{
	public partial class PaymentOption : System.Web.UI.Page
	{
        // USE THIS METHOD TO TEST PERFORMANCE
        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

        /// <summary>
        /// -1 when no label parameter is sent; any other value is the label of a saved payment to
        /// load.
        /// </summary>
        private int _label;
        /// <summary>
        /// 1 marks a first visit, which changes the buttons. It is 0 when isFirst is missing or
        /// empty.
        /// </summary>
        private int _first;
        private Guid _installationID = Guid.Empty;        
        private AccountToken accountTokenUnEncrypted;

		protected void Page_Load(object sender, System.EventArgs e)
		{
            long InitialPerf = 0;
            long FinalPerf = 0;

            try
            {
                QueryPerformanceCounter(ref InitialPerf);

                MonitoringClass MC = new MonitoringClass();
                MC.AccountPaymentOptionCall();

                // check the customer account

                // unpack the token 
                if (!this.IsValidPostFormat())
                {
                    VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Address: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    // Server.Transfer throws ThreadAbortException. The catch below logs it, and
                    // the runtime raises it again at the end of that catch, so the transfer still
                    // takes place.
                    this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
                }

                // Sets Page.ErrorPage from the ErrorPageURL value in the shared application cache.
                this.ErrorPage = (string)Core.Helpers.ServerDataCache.Instance.AppValues["ErrorPageURL"];
                
                setFields();

                MC.AccountPaymentOptionSuccessCall();
                QueryPerformanceCounter(ref FinalPerf);
                MC.AccountPaymentOptionResponseTime(FinalPerf - InitialPerf);
            }
            catch (Exception x)
            {
                VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name,
                    x, (int)LogEvents.EXECUTION_EVENT, 0);
            }
		}

        /// <summary>
        /// Fills the year list with ten years starting from the current one, so a current year of Y
        /// gives Y through Y+9, then selects today's month. When a saved card loads, its month
        /// replaces that selection and its year is selected if listed, with the first entry as the
        /// fallback for both. Errors are logged and rethrown to Page_Load.
        /// </summary>
        private void setFields()
        {
            try
            {
                AccountPayment accountPayment = new AccountPayment();
                // load the years options

                for (int year = DateTime.Today.Year; year < DateTime.Today.Year + 10; ++year)
                {
                    ListItem item = new ListItem(year.ToString(), year.ToString());
                    this.expiresYear.Items.Add(item);
                }

                // select the current month
                this.expiresMonth.SelectedIndex = DateTime.Today.Month - 1;

                // The label test short-circuits, so no lookup happens for -1. A false result from
                // GetAccountPayment leaves the defaults in place.
                if (this._label != -1 && accountPayment.GetAccountPayment(this.accountTokenUnEncrypted.token.accountID, this._label))
                {
                    this.cardNumber.Value = accountPayment.CreditCardLabel;
                    try
                    {
                        // A stored month outside the list makes SelectedIndex throw
                        // ArgumentOutOfRangeException, which falls back to the first month.
                        this.expiresMonth.SelectedIndex = accountPayment.ExpiresMonth - 1;
                    }
                    catch (System.ArgumentOutOfRangeException)
                    {
                        this.expiresMonth.SelectedIndex = 0;
                    }


                    // Matched by text against the ten listed years, so an expired or far-future
                    // year falls back to the first entry, the current year.
                    ListItem selectedYear = this.expiresYear.Items.FindByText(accountPayment.ExpiresYear.ToString());
                    if (selectedYear != null)
                    {
                        this.expiresYear.SelectedIndex = this.expiresYear.Items.IndexOf(selectedYear);
                    }
                    else
                    {
                        this.expiresYear.SelectedIndex = 0;
                    }
                }

                // A first visit swaps the OK image and hides the back button; any other visit
                // hides the card disclaimer instead.
                if (this._first == 1)
                {
                    this.btnOK.Src = "images/continue.jpg";
                    this.btnBackDiv.Visible = false;
                }
                else
                {
                    this.cardDisclaimerDiv.Visible = false;
                }
            }
            catch (Exception e)
            {
                VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name,
                    e, (int)LogEvents.EXECUTION_EVENT, 0);
                throw;
            }


        }

        /// <summary>
        /// An empty label is still passed to int.Parse and fails validation, while an empty isFirst
        /// defaults to 0. The token's installationID must equal the installationID parameter in N
        /// format, so a token without one fails. Any parse error is logged and returns false.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try
            {
                // validate label id
                if (Request["label"] != null)
                {
                    this._label = int.Parse(Request["label"]);
                }
                else
                {
                    this._label = -1;
                }

                if (!String.IsNullOrEmpty(Request.Params["isFirst"]))
                {
                    this._first = int.Parse(Request.Params["isFirst"]);
                }
                else
                {
                    this._first = 0;
                }
                
                // validate installation id
                this._installationID = new Guid(Request.Params["installationID"]);

                // unencrypt the token
                this.accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);
                if (this.accountTokenUnEncrypted == null)
                {
                    return false;
                }

                // make sure the account is logged into the proper installation
                if (accountTokenUnEncrypted.token.installationID != this._installationID.ToString("N"))
                {
                    return false;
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
