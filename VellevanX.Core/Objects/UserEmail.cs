/*
 * Records an outgoing mail in emailqueue, sends it at once over SMTP, and stamps the queued row as
 * sent only after Send returns.
 */
using System;
using System.Data.SqlClient;
using System.Net.Mail;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;

namespace VellevanX.Core.Objects
{
    /// <summary>A mail to an account's addresses, queued in the database and handed to the SMTP server (SMTPMachineName).</summary>
    public class UserEmail
    {
        public Guid accountID;
        public string bodyText;
        public DateTime creationTimestamp;
        public string fromAddress;
        public bool htmlBody;
        public string subject;
        public string toAddresses;
        public string bccAddresses;
        public string emailType;

        /// <summary>Queues the mail and sends it (connection and transaction are not used); addresses are split on ';' or ','.</summary>
        public void QueueEmail(SqlConnection connection, SqlTransaction transaction)
        {
            // The row is written before sending, so a send that throws leaves it with no sent
            // time.
            int pk = Convert.ToInt32(Sql.Scalar("INSERT INTO emailqueue (accountid, emailtype, fromaddress, toaddresses, bccaddresses, " +
                "subject, bodytext, htmlbody, created) VALUES (@a, @t, @f, @to, @bcc, @s, @b, @h, @c) RETURNING pk", "@a", accountID, "@t", emailType,
                "@f", fromAddress, "@to", toAddresses, "@bcc", bccAddresses, "@s", subject, "@b", bodyText, "@h", htmlBody, "@c", creationTimestamp));
            // A null or malformed fromAddress throws from MailAddress here, after the row already
            // exists.
            using (MailMessage message = new MailMessage { From = new MailAddress(fromAddress), Subject = subject, Body = bodyText, IsBodyHtml = htmlBody })
            {
                // A list written as 'x; y,,z' gives x, y and z, trimmed. Null gives no entries,
                // and Send then throws for want of any recipient unless Bcc has one.
                foreach (string to in (toAddresses ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    message.To.Add(to.Trim());
                }
                foreach (string bcc in (bccAddresses ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    message.Bcc.Add(bcc.Trim());
                }
                new SmtpClient(Pilot.Access["SMTPMachineName"]).Send(message);
            }
            // Uses the key returned by the insert, so only this mail's row is marked.
            Sql.Exec("UPDATE emailqueue SET sent = LOCALTIMESTAMP WHERE pk = @pk", "@pk", pk);
        }
    }
}
