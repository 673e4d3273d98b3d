/*
 * Answers shop catalog lookups from SQL: countries and states, shipping methods, products, order
 * options, gift cards, coupons and payment settings. Most methods build System.Xml.Linq elements
 * from Sql.Rows results and serialize them on one line; gift cards and coupons wrap theirs in a
 * SUCCESS or FAIL result. Localized names come from localizednames by kind, key and language,
 * falling back to the table's own name. DALOrder reuses DALProduct.ProductsXML. Products, shipping
 * and coupons share the -1 convention for any product type or subtype.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>Countries and their states.</summary>
    public class DALCountry : DALBaseDataAccessService
    {
        /// <summary>"ISO:Name" for each country, in list order.</summary>
        public ArrayList GetAvailableCountries()
        {
            ArrayList countries = new ArrayList();
            // Countries are sorted by sortorder and then by name, so isocode US with name United
            // States gives US:United States.
            foreach (var row in Sql.Rows("SELECT isocode, name FROM countries ORDER BY sortorder, name"))
            {
                countries.Add(row.Str("isocode") + ":" + row.Str("name"));
            }
            return countries;
        }

        /// <summary>The state codes of a country ("*" alone: any state is taken); all of them, or the active ones.</summary>
        public ArrayList GetAvailableStates(string countryISO, bool activeOnly)
        {
            ArrayList states = new ArrayList();
            // Shares its query with GetAvailableStatesXML, so both list states in name order.
            foreach (var row in States(countryISO, activeOnly))
            {
                states.Add(row.Str("code"));
            }
            return states;
        }

        /// <summary>&lt;States country&gt; with a &lt;State code name/&gt; for each state of a country.</summary>
        public string GetAvailableStatesXML(string countryISO, bool activeOnly)
        {
            // A country with no states still gives an empty States element carrying the country
            // code.
            XElement states = new XElement("States", new XAttribute("country", countryISO));
            foreach (var row in States(countryISO, activeOnly))
            {
                states.Add(new XElement("State", new XAttribute("code", row.Str("code")), new XAttribute("name", row.Str("name"))));
            }
            return states.ToString(SaveOptions.DisableFormatting);
        }

        private static List<Dictionary<string, object>> States(string countryISO, bool activeOnly)
        {
            // The filter (active OR NOT @a) keeps every state when activeOnly is false and only
            // the active ones when it is true.
            return Sql.Rows("SELECT code, name FROM states WHERE countryisocode = @c AND (active OR NOT @a) ORDER BY name",
                "@c", countryISO, "@a", activeOnly);
        }
    }

    /// <summary>Shipping methods by destination and product.</summary>
    public class DALShipping : DALBaseDataAccessService
    {
        /// <summary>
        /// Has no ORDER BY, so callers append their own. A method matches when its product type is
        /// -1 or equal to the caller's, and its subtype is -1, equal, or the caller passes -1. A
        /// row for the exact state is always taken. A '*' row is taken only when no exact-state row
        /// exists for the same code, country and product type, so a state-specific method overrides
        /// the country-wide one.
        /// </summary>
        internal const string MethodsSql =
            "SELECT m.shippingpk, m.code, COALESCE(l.name, m.name) AS name, m.price, m.additionalprice, m.days FROM shippingmethods m " +
            "LEFT JOIN localizednames l ON l.kind = 'shipping' AND l.key = m.code AND l.language = @lang " +
            "WHERE m.countryisocode = @country AND (m.producttype = -1 OR m.producttype = @type) " +
            "AND (m.productsubtype = -1 OR @subType = -1 OR m.productsubtype = @subType) " +
            "AND (m.state = @state OR (m.state = '*' AND NOT EXISTS (SELECT 1 FROM shippingmethods s WHERE s.code = m.code " +
            "AND s.countryisocode = m.countryisocode AND s.state = @state AND s.producttype = m.producttype))) ";

        /// <summary>&lt;ShippingOptions&gt; with a &lt;ShippingOption id code name price additionalPrice days/&gt; for each method.</summary>
        public string GetAvailableShippingOptionsXML(int productType, int productSubType, string country, string state)
        {
            // Names are always in English here.
            return OptionsXML("en", productType, productSubType, country, state);
        }

        /// <summary>The shipping options of a product (by its key) for the web site, named in a language.</summary>
        public string GetAvailableWWWShippingXML(string lang, string productPK, string countryISO2, string state)
        {
            // Only active products sold on the web site count; an unknown or hidden product gives
            // an empty ShippingOptions element.
            var product = Sql.Row("SELECT producttype, productsubtype FROM products WHERE productpk = @p AND active AND www", "@p", productPK);
            if (product == null)
            {
                return new XElement("ShippingOptions").ToString(SaveOptions.DisableFormatting);
            }
            return OptionsXML(lang, (int)product["producttype"], (int)product["productsubtype"], countryISO2, state);
        }

        private static string OptionsXML(string lang, int productType, int productSubType, string country, string state)
        {
            XElement options = new XElement("ShippingOptions");
            // Rows are sorted by price, so the cheapest methods come first.
            foreach (var row in Sql.Rows(MethodsSql + "ORDER BY m.price", "@lang", lang, "@country", country, "@type", productType,
                "@subType", productSubType, "@state", state))
            {
                options.Add(new XElement("ShippingOption", new XAttribute("id", row["shippingpk"]), new XAttribute("code", row.Str("code")),
                    new XAttribute("name", row.Str("name")), new XAttribute("price", row.Str("price")),
                    new XAttribute("additionalPrice", row.Str("additionalprice")), new XAttribute("days", row["days"])));
            }
            return options.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>The products on sale.</summary>
    public class DALProduct : DALBaseDataAccessService
    {
        /// <summary>&lt;Products&gt; with a &lt;Product/&gt; for each active product, named in a language.</summary>
        public string GetAvailableProductsXML(string lang)
        {
            // Passing -1 for both type and subtype lists every active product, whether sold on the
            // web or not.
            return ProductsXML(new XElement("Products"), lang, false, -1, -1).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The products the web site sells.</summary>
        public string GetAvailableWWWProductsXML(string lang)
        {
            return ProductsXML(new XElement("Products"), lang, true, -1, -1).ToString(SaveOptions.DisableFormatting);
        }

        internal static XElement ProductsXML(XElement parent, string lang, bool wwwOnly, int productType, int productSubType)
        {
            // The @www test keeps all products when wwwOnly is false, and -1 for @type or @subType
            // turns that filter off. Rows are grouped by type, then subtype, then key.
            foreach (var row in Sql.Rows(
                "SELECT p.*, COALESCE(l.name, p.name) AS localname FROM products p " +
                "LEFT JOIN localizednames l ON l.kind = 'product' AND l.key = p.productpk AND l.language = @lang " +
                "WHERE p.active AND (p.www OR NOT @www) AND (@type = -1 OR p.producttype = @type) " +
                "AND (@subType = -1 OR p.productsubtype = @subType) ORDER BY p.producttype, p.productsubtype, p.productpk",
                "@lang", lang, "@www", wwwOnly, "@type", productType, "@subType", productSubType))
            {
                // Money fields are written through Str, while counts and type numbers are written
                // as raw values. The name is the localized name or the product's own.
                parent.Add(new XElement("Product", new XAttribute("id", row.Str("productpk")), new XAttribute("type", row["producttype"]),
                    new XAttribute("subType", row["productsubtype"]), new XAttribute("sku", row.Str("sku")),
                    new XAttribute("name", row.Str("localname")), new XAttribute("basePrice", row.Str("baseprice")),
                    new XAttribute("pagePrice", row.Str("pageprice")), new XAttribute("includedPages", row["includedpages"]),
                    new XAttribute("maxPages", row["maxpages"]), new XAttribute("layflatPrice", row.Str("layflatprice"))));
            }
            // The parent passed in is returned, so callers can seed it with their own attributes,
            // as GetOrderOptions does.
            return parent;
        }
    }

    /// <summary>What the order pages offer.</summary>
    public class DALOrder : DALBaseDataAccessService
    {
        /// <summary>
        /// &lt;OrderOptions s3URL spineText&gt; with the products of a project's type and style and the cover styles,
        /// on one line.
        /// </summary>
        public void GetOrderOptions(int productType, int productStyle, string s3URL, ref string xml, int spineText)
        {
            // productStyle is passed as the product subtype filter and names are in English. A
            // null s3URL becomes an empty attribute.
            XElement options = DALProduct.ProductsXML(new XElement("OrderOptions", new XAttribute("s3URL", s3URL ?? ""),
                new XAttribute("spineText", spineText)), "en", false, productType, productStyle);
            // If no product matches, xml is left empty and no cover styles are added.
            if (!options.HasElements)
            {
                xml = string.Empty;
                return;
            }
            // Cover styles are not filtered by product; they follow the products, in price order.
            foreach (var row in Sql.Rows("SELECT stylepk, name, price FROM productstyles ORDER BY price"))
            {
                options.Add(new XElement("Style", new XAttribute("id", row.Str("stylepk")), new XAttribute("name", row.Str("name")),
                    new XAttribute("price", row.Str("price"))));
            }
            xml = options.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>Gift cards.</summary>
    public class DALGiftCard : DALBaseDataAccessService
    {
        /// <summary>A usable gift card's balance: SUCCESS with &lt;GiftCard code balance/&gt;, else FAIL.</summary>
        public void GetGiftCard(string code, ref string xml)
        {
            // A card counts only if it is active and unexpired; a card expiring today still passes
            // because the test is expires >= CURRENT_DATE. A null code is sent as an empty string
            // rather than null.
            var row = Sql.Row("SELECT code, balance FROM giftcards WHERE code = @c AND active AND (expires IS NULL OR expires >= CURRENT_DATE)", "@c", code ?? "");
            xml = row == null
                ? ReturnCodesHelper.BuildResultXML(ReturnCodes.FAIL, "<ErrorDescription>Invalid gift card</ErrorDescription>")
                : ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, new XElement("GiftCard", new XAttribute("code", row.Str("code")),
                    new XAttribute("balance", row.Str("balance"))).ToString(SaveOptions.DisableFormatting));
        }
    }

    /// <summary>Coupons.</summary>
    public class DALCoupon : DALBaseDataAccessService
    {
        /// <summary>
        /// A coupon is valid when it is active and unexpired. It must also be either untied to any
        /// account or tied to this one, and limited to this product type and subtype or open to all
        /// with -1.
        /// </summary>
        internal const string ValidSql = "SELECT code, percentoff, amountoff FROM coupons WHERE code = @c AND active " +
            "AND (expires IS NULL OR expires >= CURRENT_DATE) AND (accountid IS NULL OR accountid = @a) " +
            "AND (producttype = -1 OR producttype = @t) AND (productsubtype = -1 OR productsubtype = @s)";

        /// <summary>A coupon the account may use on a product: SUCCESS with &lt;Coupon code percentOff amountOff/&gt;, else FAIL.</summary>
        public void GetCouponXML(string code, string accountID, int productType, int productSubType, ref string xml)
        {
            // The code is upper-cased before the lookup, and accountID must parse as a Guid or the
            // constructor throws.
            var row = Sql.Row(ValidSql, "@c", (code ?? "").ToUpper(), "@a", new Guid(accountID), "@t", productType, "@s", productSubType);
            xml = row == null
                ? ReturnCodesHelper.BuildResultXML(ReturnCodes.FAIL, "<ErrorDescription>Invalid coupon</ErrorDescription>")
                : ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, new XElement("Coupon", new XAttribute("code", row.Str("code")),
                    new XAttribute("percentOff", row.Str("percentoff")), new XAttribute("amountOff", row.Str("amountoff"))).ToString(SaveOptions.DisableFormatting));
        }
    }

    /// <summary>How the server takes payments.</summary>
    public class DALServerState : DALBaseDataAccessService
    {
        public void GetServerState(ref bool ccTestingMode, ref bool shouldProcessPayments, ref string primaryGateway, ref string secondaryGateway)
        {
            // All four outputs come from the one row Sql.Row returns for serverstate.
            var row = Sql.Row("SELECT * FROM serverstate");
            ccTestingMode = (bool)row["cctestingmode"];
            shouldProcessPayments = (bool)row["processpayments"];
            primaryGateway = row.Str("primarygateway");
            secondaryGateway = row.Str("secondarygateway");
        }
    }
}
