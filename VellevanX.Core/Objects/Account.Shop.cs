using System;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;

namespace VellevanX.Core.Objects
{
    public partial class Account
    {
        public int? brandID { get; set; }

        /// <summary>Loads an account by its id.</summary>
        public bool GetAccountByID(string accountID)
        {
            var row = Sql.Row("SELECT * FROM accounts WHERE accountid = @a", "@a", new Guid(accountID));
            if (row == null)
            {
                return false;
            }
            AccountID = ((Guid)row["accountid"]).ToString("N");
            EmailAddress = row.Str("email");
            FirstName = row.Str("firstname");
            LastName = row.Str("lastname");
            SpecialOps = (int)row["specialops"];
            brandID = (int?)row["brandid"];
            return true;
        }

        /// <summary>The Pilot key of a setting for a brand: "{key}_{brandID}" where the Pilot file has it, else the key.</summary>
        public string GetPilotKey(string key, int? brandID)
        {
            return brandID.HasValue && Pilot.Access[key + "_" + brandID.Value] != null ? key + "_" + brandID.Value : key;
        }
    }
}
