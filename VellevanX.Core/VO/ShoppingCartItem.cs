using System;
using System.Collections;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.VO
{
    /// <summary>A project an account put in its shopping cart.</summary>
    public class ShoppingCartItem
    {
        public int PK { get; set; }
        public Guid UserProjectClientID { get; set; }
        public int Quantity { get; set; }

        /// <summary>The account's cart items of a cart type (null: any), oldest first; from and to are not used.</summary>
        public ArrayList GetShoppingCart(string accountID, DateTime? from, DateTime? to, byte? typeID)
        {
            ArrayList items = new ArrayList();
            foreach (var row in Sql.Rows("SELECT * FROM shoppingcartitems WHERE accountid = @a AND (@type = -1 OR shoppingcarttypeid = @type) " +
                "ORDER BY pk", "@a", new Guid(accountID), "@type", typeID.HasValue ? typeID.Value : -1))
            {
                items.Add(new ShoppingCartItem { PK = (int)row["pk"], UserProjectClientID = (Guid)row["userprojectclientid"], Quantity = (int)row["quantity"] });
            }
            return items;
        }
    }
}
