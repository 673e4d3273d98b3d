using System;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    /// <summary>A card an account keeps for paying; CreditCardNumber is encrypted (VellevanX.Payment/CreditCard).</summary>
    public class AccountPayment
    {
        public int ID { get; set; }
        public Guid AccountID { get; set; }
        public string CreditCardNumber { get; set; }
        public string CreditCardLabel { get; set; }
        public short ExpiresMonth { get; set; }
        public short ExpiresYear { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// Adds the card (create; ID is set) or updates the account's card ID: its expiry and default flag, and its
        /// number and label unless they are null. A default card takes the default from the account's other cards.
        /// </summary>
        public bool SavePaymentMethod(bool create)
        {
            object[] values = { "@a", AccountID, "@n", CreditCardNumber, "@l", CreditCardLabel, "@m", ExpiresMonth, "@y", ExpiresYear,
                "@d", IsDefault, "@id", ID };
            if (create)
            {
                ID = Convert.ToInt32(Sql.Scalar("INSERT INTO accountpayments (accountid, creditcardnumber, creditcardlabel, " +
                    "expiresmonth, expiresyear, isdefault) VALUES (@a, @n, @l, @m, @y, @d) RETURNING paymentpk", values));
            }
            else if (Sql.Exec("UPDATE accountpayments SET creditcardnumber = COALESCE(@n, creditcardnumber), " +
                "creditcardlabel = COALESCE(@l, creditcardlabel), expiresmonth = @m, expiresyear = @y, isdefault = @d " +
                "WHERE paymentpk = @id AND accountid = @a AND active", values) == 0)
            {
                return false;
            }
            Sql.Exec("UPDATE accountpayments SET isdefault = false WHERE accountid = @a AND paymentpk <> @id AND @d",
                "@a", AccountID, "@id", ID, "@d", IsDefault);
            return true;
        }

        public bool RemoveAccountPayment(string accountID, int id)
        {
            return Sql.Exec("UPDATE accountpayments SET active = false WHERE paymentpk = @id AND accountid = @a AND active",
                "@id", id, "@a", new Guid(accountID)) > 0;
        }

        /// <summary>Loads the account's active card of that id.</summary>
        public bool GetAccountPayment(string accountID, int id)
        {
            var row = Sql.Row("SELECT * FROM accountpayments WHERE paymentpk = @id AND accountid = @a AND active", "@id", id, "@a", new Guid(accountID));
            if (row == null)
            {
                return false;
            }
            ID = id;
            AccountID = (Guid)row["accountid"];
            CreditCardNumber = row.Str("creditcardnumber");
            CreditCardLabel = row.Str("creditcardlabel");
            ExpiresMonth = (short)row["expiresmonth"];
            ExpiresYear = (short)row["expiresyear"];
            IsDefault = (bool)row["isdefault"];
            return true;
        }
    }
}
