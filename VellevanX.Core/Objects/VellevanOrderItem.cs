/*
 * Carries one order line (recipient address, shipping method, project, product, quantity and money
 * figures) between database rows and the services. The internal constructor copies a row column by
 * column and takes the unit price straight from the row. SetProductSKUAndDescription instead works
 * out SKU, description and prices from the products and productstyles tables. Copy and Add let a
 * caller clone a line and fold another line's quantity and money totals into it, and RecipientKey
 * joins name and address into one string that can be compared.
 */
using System;
using System.Collections.Generic;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    /// <summary>An order line: a product (with a cover style) of a project, in a quantity, to a recipient.</summary>
    public class VellevanOrderItem
    {
        /// <summary>
        /// The price of one item. It has no property, so only the row constructor and
        /// SetProductSKUAndDescription set it, and GetItemPrice reads it. A line made with the
        /// public constructor reports 0 until SetProductSKUAndDescription runs.
        /// </summary>
        private double unitPrice;

        public VellevanOrderItem()
        {
        }

        /// <summary>
        /// Value columns are unboxed with direct casts, so the row must hold exactly long, int and
        /// bool in those places. A null there throws NullReferenceException, and another numeric
        /// type (an int where long is expected) throws InvalidCastException.
        /// </summary>
        internal VellevanOrderItem(Dictionary<string, object> r)
        {
            ShipToFirstName = r.Str("shiptofirstname");
            ShipToLastName = r.Str("shiptolastname");
            ShipToAddress1 = r.Str("shiptoaddress1");
            ShipToAddress2 = r.Str("shiptoaddress2");
            ShipToCity = r.Str("shiptocity");
            ShipToState = r.Str("shiptostate");
            ShipToZip = r.Str("shiptozip");
            ShipToCountry = r.Str("shiptocountry");
            ShipToPhone = r.Str("shiptophone");
            ShippingMethod = r.Str("shippingmethod");
            ProjectPK = r.Str("projectpk");
            ProjectAccountID = r.Str("projectaccountid");
            UserProjectSharedPK = (long)r["userprojectsharedpk"];
            // Both titles start from the same column.
            ProjectTitle = ProjectTitleDisplay = r.Str("projecttitle");
            PrintedPageCount = (int)r["printedpagecount"];
            ProductPK = r.Str("productpk");
            ProductStylePK = r.Str("productstylepk");
            PageID = r.Str("pageid");
            VellevanSKU = r.Str("sku");
            ProductDescription = r.Str("description");
            // The quantity is unboxed as int and then narrowed to ushort, so it keeps its value
            // only between 0 and 65535.
            OrderQuantity = (ushort)(int)r["quantity"];
            LayflatPaper = (bool)r["layflatpaper"];
            unitPrice = r.Num("unitprice");
            BasePrice = r.Num("baseprice");
            ItemShipping = r.Num("itemshipping");
            ItemTax = r.Num("itemtax");
            ItemInternationalSurcharge = r.Num("itemsurcharge");
            ItemTotal = r.Num("itemtotal");
        }

        public string ShipToFirstName { get; set; }
        public string ShipToLastName { get; set; }
        public string ShipToAddress1 { get; set; }
        public string ShipToAddress2 { get; set; }
        public string ShipToCity { get; set; }
        public string ShipToState { get; set; }
        public string ShipToZip { get; set; }
        public string ShipToCountry { get; set; }
        public string ShipToPhone { get; set; }
        public string ShippingMethod { get; set; }
        public string ProjectPK { get; set; }
        public string ProjectAccountID { get; set; }
        public long UserProjectSharedPK { get; set; }
        public string ProjectTitle { get; set; }
        public string ProjectTitleDisplay { get; set; }
        public int PrintedPageCount { get; set; }
        public string ProductPK { get; set; }
        public string ProductStylePK { get; set; }
        public string PageID { get; set; }
        public string VellevanSKU { get; set; }
        public string ProductDescription { get; set; }
        public ushort OrderQuantity { get; set; }
        public bool LayflatPaper { get; set; }
        public double BasePrice { get; set; }
        public double ItemShipping { get; set; }
        public double ItemTax { get; set; }
        public double ItemInternationalSurcharge { get; set; }
        public double ItemTotal { get; set; }
        /// <summary>
        /// These three are set only by SetProductSKUAndDescription from the product row. A line
        /// built from an order row keeps 0 in all three.
        /// </summary>
        internal int ProductType { get; private set; }
        internal int ProductSubType { get; private set; }
        internal int MaxPages { get; private set; }

        internal string RecipientKey
        {
            // No separator follows the last name or the first address line, and a null part adds
            // nothing. For example, "Ann", "Lee", "1 Main St" and null give "Ann Lee1 Main St".
            get { return ShipToFirstName + " " + ShipToLastName + ShipToAddress1 + ShipToAddress2; }
        }

        /// <summary>
        /// Sets the SKU, description and prices from the product and style: the price of one is the base price, the
        /// style's, the pages past those included and the layflat paper.
        /// </summary>
        public void SetProductSKUAndDescription()
        {
            // A null ProductPK is sent as "", which matches no product and so leads to the
            // exception below. Inactive products are not found either.
            var p = Sql.Row("SELECT * FROM products WHERE productpk = @p AND active", "@p", ProductPK ?? "");
            if (p == null)
            {
                throw new ArgumentException("Unknown product " + ProductPK);
            }
            // An empty or null style key means no style at all. A style key that is given but not
            // found throws rather than being skipped.
            var style = string.IsNullOrEmpty(ProductStylePK) ? null : Sql.Row("SELECT * FROM productstyles WHERE stylepk = @s", "@s", ProductStylePK);
            if (style == null && !string.IsNullOrEmpty(ProductStylePK))
            {
                throw new ArgumentException("Unknown style " + ProductStylePK);
            }
            ProductType = (int)p["producttype"];
            ProductSubType = (int)p["productsubtype"];
            MaxPages = (int)p["maxpages"];
            BasePrice = p.Num("baseprice");
            // Example: base 20, style 5, layflat 10, and 30 printed pages with 20 included at 0.5
            // each gives 20 + 5 + 10 + 10 × 0.5 = 40. With fewer pages than included, Math.Max
            // keeps the page part at 0, so it never gives a discount. Shipping, tax, surcharge and
            // total are not touched here.
            unitPrice = BasePrice + (style == null ? 0 : style.Num("price")) + (LayflatPaper ? p.Num("layflatprice") : 0)
                + Math.Max(0, PrintedPageCount - (int)p["includedpages"]) * p.Num("pageprice");
            // Product SKU "B1", style key "S2" and layflat paper give "B1-S2-LF". Without a style
            // or layflat paper, those parts are dropped.
            VellevanSKU = p.Str("sku") + (style == null ? "" : "-" + style.Str("stylepk")) + (LayflatPaper ? "-LF" : "");
            ProductDescription = p.Str("name") + (style == null ? "" : ", " + style.Str("name")) + (LayflatPaper ? ", layflat paper" : "")
                + ", " + PrintedPageCount + " pages";
            // Overwrites any display title set earlier with the plain title.
            ProjectTitleDisplay = ProjectTitle;
        }

        /// <summary>The price of one.</summary>
        public double GetItemPrice()
        {
            // Not multiplied by OrderQuantity, so this is never the line's total value.
            return unitPrice;
        }

        internal VellevanOrderItem Copy()
        {
            // A shallow copy. Every field is a string or a value type, so changing a property on
            // the copy leaves the original as it was.
            return (VellevanOrderItem)MemberwiseClone();
        }

        /// <summary>
        /// Folds another line into this one in place and returns this. Quantity, shipping, tax,
        /// surcharge and total are summed, while recipient, product, BasePrice and unit price stay
        /// this line's own. The ushort quantity can't hold a sum above 65535.
        /// </summary>
        internal VellevanOrderItem Add(VellevanOrderItem other)
        {
            OrderQuantity += other.OrderQuantity;
            ItemShipping += other.ItemShipping;
            ItemTax += other.ItemTax;
            ItemInternationalSurcharge += other.ItemInternationalSurcharge;
            ItemTotal += other.ItemTotal;
            return this;
        }
    }
}
