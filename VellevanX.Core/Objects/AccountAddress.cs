/*
 * Stores and reads an account's addresses in the accountaddresses table, where one row can serve
 * as shipping, billing or both and carries a default flag for each role. Saving recomputes the PO
 * box flag and writes the row, then clears the same default flags on the account's other rows.
 * Removal drops one role and deactivates the row once it has none. Reads return only active rows
 * and go through Fill, which maps a row's columns onto the properties.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    /// <summary>An account's address, kept for billing and/or shipping.</summary>
    public class AccountAddress
    {
        /// <summary>
        /// BILLING is 0 and SHIPPING is 1, and the mixed-case names are aliases of the same values.
        /// The int modes used by SaveAccountAddress and RemoveAccountAddressByID number the roles
        /// the other way round (0 shipping, 1 billing).
        /// </summary>
        public enum AddressType
        {
            BILLING,
            SHIPPING,
            Billing = BILLING,
            Shipping = SHIPPING
        }

        public long ID { get; set; }
        public string accountID { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string CountryISOCode { get; set; }
        public string Phone { get; set; }
        public bool Billing { get; set; }
        public bool Shipping { get; set; }
        public bool IsDefaultBilling { get; set; }
        public bool IsDefaultShipping { get; set; }
        public bool IsPOBox { get; set; }

        /// <summary>
        /// Matches 'PO Box', 'P.O. Box', 'p o box', 'POBox' and 'Post Office Box' in any case, as
        /// whole words. 'PO Boxes' and 'Box 12' do not match.
        /// </summary>
        private static readonly Regex POBox = new Regex(@"\bP\.?\s*O\.?\s*Box\b|\bPost\s+Office\s+Box\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Adds the address (create; ID is set) or updates the account's address ID. editingMode names the role being
        /// edited (0 shipping, 1 billing): that role takes the flags given, the other keeps its own unless given.
        /// A default address takes the default from the account's other addresses.
        /// </summary>
        public bool SaveAccountAddress(bool create, int editingMode)
        {
            // Recomputed on every save, overwriting any value the caller set. Joining with a space
            // lets a match span both lines ('Unit P.O.' plus 'Box 7' matches), and a null line
            // counts as empty.
            IsPOBox = POBox.IsMatch(Address + " " + Address2);
            // A null or malformed accountID throws here, before anything is written.
            Guid account = new Guid(accountID);
            object[] values = { "@a", account, "@title", Title, "@fn", FirstName, "@ln", LastName, "@ad", Address, "@ad2", Address2,
                "@city", City, "@state", State, "@zip", ZipCode, "@country", CountryISOCode, "@phone", Phone, "@b", Billing,
                "@s", Shipping, "@db", IsDefaultBilling, "@ds", IsDefaultShipping, "@po", IsPOBox, "@id", ID, "@mode", editingMode };
            // On update, the role named by editingMode takes the given flags exactly, while the
            // other role's flags can only be turned on (OR). With mode 0, an address that is
            // already billing stays billing even if Billing is false. Any mode other than 0 or 1
            // ORs both roles.
            if (create)
            {
                // The database assigns the key. Storing it in ID lets the defaults step below
                // exclude this new row.
                ID = Convert.ToInt64(Sql.Scalar(
                    "INSERT INTO accountaddresses (accountid, title, firstname, lastname, address, address2, city, state, zipcode, " +
                    "countryisocode, phone, billing, shipping, isdefaultbilling, isdefaultshipping, ispobox) VALUES (@a, @title, @fn, @ln, " +
                    "@ad, @ad2, @city, @state, @zip, @country, @phone, @b, @s, @db, @ds, @po) RETURNING addresspk", values));
            }
            else if (Sql.Exec(
                "UPDATE accountaddresses SET title = @title, firstname = @fn, lastname = @ln, address = @ad, address2 = @ad2, city = @city, " +
                "state = @state, zipcode = @zip, countryisocode = @country, phone = @phone, ispobox = @po, " +
                "shipping = CASE WHEN @mode = 0 THEN @s ELSE shipping OR @s END, isdefaultshipping = CASE WHEN @mode = 0 THEN @ds ELSE isdefaultshipping OR @ds END, " +
                "billing = CASE WHEN @mode = 1 THEN @b ELSE billing OR @b END, isdefaultbilling = CASE WHEN @mode = 1 THEN @db ELSE isdefaultbilling OR @db END " +
                "WHERE addresspk = @id AND accountid = @a AND active", values) == 0)
            {
                // Reached when the UPDATE's Exec returns 0, meaning ID is not an active address of
                // this account; the defaults step is then skipped.
                return false;
            }
            // When this address is now a default, every other address of the account, inactive
            // ones included, loses that default. A false flag leaves the others as they are:
            // IsDefaultBilling true with IsDefaultShipping false clears only the billing defaults
            // elsewhere.
            Sql.Exec("UPDATE accountaddresses SET isdefaultbilling = isdefaultbilling AND NOT @db, " +
                "isdefaultshipping = isdefaultshipping AND NOT @ds WHERE accountid = @a AND addresspk <> @id",
                "@db", IsDefaultBilling, "@ds", IsDefaultShipping, "@a", account, "@id", ID);
            return true;
        }

        /// <summary>Loads the account's active address of that id kept for that role.</summary>
        public bool GetAddressByID(string accountID, int id, AddressType type)
        {
            // The role filter uses the billing column for BILLING and the shipping column for any
            // other type. id is widened to long to match addresspk.
            var row = Sql.Row("SELECT * FROM accountaddresses WHERE addresspk = @id AND accountid = @a AND active AND " +
                (type == AddressType.BILLING ? "billing" : "shipping"), "@id", (long)id, "@a", new Guid(accountID));
            if (row == null)
            {
                return false;
            }
            Fill(row);
            return true;
        }

        /// <summary>Takes a role (mode 0 shipping, 1 billing) from the account's address; with no role left it goes.</summary>
        public bool RemoveAccountAddressByID(string accountID, long id, int mode)
        {
            // SET expressions read the row's values from before the update, so active ends up as
            // the role that remains. A shipping-only address removed with mode 0 gives (true AND
            // false) OR (false AND true) = false and is deactivated, while one that is also
            // billing stays active as billing only. Any mode other than 0 removes the billing
            // role.
            return Sql.Exec("UPDATE accountaddresses SET shipping = shipping AND @mode <> 0, isdefaultshipping = isdefaultshipping AND @mode <> 0, " +
                "billing = billing AND @mode = 0, isdefaultbilling = isdefaultbilling AND @mode = 0, " +
                "active = (shipping AND @mode <> 0) OR (billing AND @mode = 0) WHERE addresspk = @id AND accountid = @a AND active",
                "@mode", mode, "@id", id, "@a", new Guid(accountID)) > 0;
        }

        /// <summary>&lt;Addresses&gt; with an &lt;Address/&gt; for each shipping address of the account, on one line.</summary>
        public string GetAllShippingAddressesXML(string accountID)
        {
            XElement addresses = new XElement("Addresses");
            // Rows come in key order; an account with none yields '<Addresses />'.
            foreach (var row in Sql.Rows("SELECT * FROM accountaddresses WHERE accountid = @a AND active AND shipping ORDER BY addresspk",
                "@a", new Guid(accountID)))
            {
                AccountAddress a = new AccountAddress();
                a.Fill(row);
                // Null text becomes an empty attribute, and the flags are written as 'true' or
                // 'false'. The shipping flag is left out because every row listed is a shipping
                // address.
                addresses.Add(new XElement("Address", new XAttribute("id", a.ID), new XAttribute("title", a.Title ?? ""),
                    new XAttribute("firstName", a.FirstName ?? ""), new XAttribute("lastName", a.LastName ?? ""),
                    new XAttribute("address", a.Address ?? ""), new XAttribute("address2", a.Address2 ?? ""), new XAttribute("city", a.City ?? ""),
                    new XAttribute("state", a.State ?? ""), new XAttribute("zip", a.ZipCode ?? ""), new XAttribute("country", a.CountryISOCode ?? ""),
                    new XAttribute("phone", a.Phone ?? ""), new XAttribute("billing", a.Billing), new XAttribute("defaultShipping", a.IsDefaultShipping),
                    new XAttribute("defaultBilling", a.IsDefaultBilling), new XAttribute("isPOBox", a.IsPOBox)));
            }
            return addresses.ToString(SaveOptions.DisableFormatting);
        }

        private void Fill(Dictionary<string, object> row)
        {
            ID = (long)row["addresspk"];
            // The key is written as 32 hex digits without hyphens ('N'), a form new Guid in the
            // methods above reads back.
            accountID = ((Guid)row["accountid"]).ToString("N");
            Title = row.Str("title");
            FirstName = row.Str("firstname");
            LastName = row.Str("lastname");
            Address = row.Str("address");
            Address2 = row.Str("address2");
            City = row.Str("city");
            State = row.Str("state");
            ZipCode = row.Str("zipcode");
            CountryISOCode = row.Str("countryisocode");
            Phone = row.Str("phone");
            Billing = (bool)row["billing"];
            Shipping = (bool)row["shipping"];
            IsDefaultBilling = (bool)row["isdefaultbilling"];
            IsDefaultShipping = (bool)row["isdefaultshipping"];
            IsPOBox = (bool)row["ispobox"];
        }
    }
}
