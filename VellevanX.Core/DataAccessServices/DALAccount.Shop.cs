/*
 * Reads an account's stored payment cards and its two store-credit balances through the shared Sql
 * helper. Payment options become XML elements wrapped in a SUCCESS result. Each balance comes from
 * one row of accountbalances, with the column picked by name.
 */
using System;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Accounts: their payment options and store credit.</summary>
    public partial class DALAccount : DALBaseDataAccessService
    {
        /// <summary>SUCCESS with &lt;PaymentOptions&gt;, a &lt;PaymentOption id label expiresMonth expiresYear isDefault/&gt; for each active card.</summary>
        public void AccountGetPaymentOptions(string accountID, ref string xml)
        {
            XElement options = new XElement("PaymentOptions");
            // accountID must parse as a Guid, or the constructor throws before any query runs.
            // Only active rows are listed, in payment key order, so an account with no cards gets
            // an empty PaymentOptions element.
            foreach (var row in Sql.Rows("SELECT * FROM accountpayments WHERE accountid = @a AND active ORDER BY paymentpk", "@a", new Guid(accountID)))
            {
                options.Add(new XElement("PaymentOption", new XAttribute("id", row["paymentpk"]), new XAttribute("label", row.Str("creditcardlabel")),
                    new XAttribute("expiresMonth", row["expiresmonth"]), new XAttribute("expiresYear", row["expiresyear"]),
                    new XAttribute("isDefault", row["isdefault"])));
            }
            xml = ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, options.ToString(SaveOptions.DisableFormatting));
        }

        public double GetAccountPicabucksBalance(string accountID)
        {
            return Balance(accountID, "picabucks");
        }

        public double GetAccountPriberoBalance(string accountID)
        {
            return Balance(accountID, "pribero");
        }

        private static double Balance(string accountID, string column)
        {
            var row = Sql.Row("SELECT " + column + " FROM accountbalances WHERE accountid = @a", "@a", new Guid(accountID));
            // A missing balance row gives a balance of 0 rather than an error.
            return row == null ? 0 : row.Num(column);
        }
    }
}
