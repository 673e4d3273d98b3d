/*
 * Gift card page that only checks its request. It counts the call, confirms that installationID is
 * a GUID and that the decrypted token belongs to that installation, and sends invalid requests to
 * the error page. Timing and success counts go through the monitoring counter. Any exception is
 * logged without being rethrown.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Runtime.InteropServices;
using VellevanX.Core.Logger;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Objects;

namespace Server.Web
{
    /// <summary>
    /// Summary description for Giftcard.
    /// </summary>
    public class Giftcard : System.Web.UI.Page
    {
        /// <summary>
        /// Parsed from the installationID parameter and compared with the token's installation id.
        /// </summary>
        private Guid			_installationID;
        private AccountToken accountTokenUnEncrypted;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        [DllImport("Kernel32.dll")]
        public static extern void QueryPerformanceCounter(ref long ticks);

		protected void Page_Load(object sender, System.EventArgs e)
		{
            long timerStart = 0;
            long timerEnd = 0;
            try
            {
                QueryPerformanceCounter(ref timerStart);

                VellevanX.Core.MonitoringClass counter = new VellevanX.Core.MonitoringClass();
                counter.GiftCardPageCall();

                // Get params values from query string
                if (!IsValidPostFormat())
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "Address: invalid post format", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                    // Server.Transfer ends processing here, so the success and timing counters
                    // below are skipped for an invalid request.
                    this.Server.Transfer("ErrorPage.aspx?msg=Invalid parameters.");
                }

                counter.GiftCardPageSuccessCall();
                QueryPerformanceCounter(ref timerEnd);
                counter.GiftCardPageResponseTime(timerEnd - timerStart);
			}
			catch(Exception error)
			{
				// Logged only; the catch does not rethrow, and the counters above are skipped.
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", new System.Diagnostics.StackFrame().GetMethod().Name, error, (int)LogEvents.EXECUTION_EVENT, 0);
			}
		}

        /// <summary>
        /// Returns false for a missing or malformed installationID, a token that cannot be
        /// decrypted, or a token issued for another installation. The id is compared in N format,
        /// which is 32 hex digits without hyphens.
        /// </summary>
        private bool IsValidPostFormat()
        {
            try
            {
                _installationID = new Guid(Request.Params["installationID"]);

                accountTokenUnEncrypted = VellevanX.Core.Objects.Account.GetDecryptedToken(Request.Params["token"]);
                if (accountTokenUnEncrypted == null)
                    return false;
                if (accountTokenUnEncrypted.token.installationID != _installationID.ToString("N"))
                    return false;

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
    }
}
