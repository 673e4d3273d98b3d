using System.Collections.Generic;
using System.Net.Mail;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;

namespace VellevanX.Core.Objects
{
    /// <summary>The ads parents buy in a yearbook project (table projectads).</summary>
    public class ProjectAd : DALBaseDataAccessService
    {
        /// <summary>
        /// Denies the parent ad of a project with a reason and mails the reason to the parent (from the Pilot's
        /// adsEmail, through the SMTP server of web.config); ProjectNotFound when the project has no ad to deny.
        /// </summary>
        public void SendParentAdDeniedEmail(long projectID, string reason, ref ReturnCodes rc)
        {
            Dictionary<string, object> ad = Sql.Row("UPDATE projectads SET status = 'D', denyreason = @reason WHERE projectpk = @projectID AND status = 'S' " +
                                                        "RETURNING parentemail, parentname", "@reason", reason, "@projectID", projectID);
            if (ad == null)
            {
                rc = ReturnCodes.ProjectNotFound;
                return;
            }
            using (SmtpClient smtp = new SmtpClient())
            using (MailMessage mail = new MailMessage(Pilot.Access["adsEmail"], (string)ad["parentemail"], "Your yearbook ad was not approved",
                "Dear " + ad["parentname"] + ",\n\nyour ad was not approved for the yearbook, for this reason:\n\n" + reason + "\n\nYou may change the ad and submit it again."))
            {
                smtp.Send(mail);
            }
            rc = ReturnCodes.SUCCESS;
        }
    }
}
