/*
 * Builds, prices, stores and pays for an order. A caller fills in the bill-to fields and items and
 * calls ValidateOrder, then calls SaveOrder with totals calculated; that inserts the order, its
 * items and the gift card amounts CalculateTotals settled. ProcessPayment then charges the card or
 * starts a PayPal checkout, and ConfirmPayPalPayment finishes the latter. Both end in
 * RecordPayment, which writes the result and, once the order is paid, debits the gift cards.
 * GetOrder reloads a stored order, carrying paymentReference between the PayPal steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Utility;

namespace VellevanX.Core.Objects
{
    /// <summary>
    /// An order: bill-to and card, its items (a product of a project to a recipient), its totals and its payment.
    /// Payments go to the gateway that the Pilot key "{gateway}URL" names (name-value pairs, as Payflow Pro and PayPal
    /// speak); VerisignResultCode: 0 paid, 10 waiting for the buyer at PayPal, -1 no answer, other: refused.
    /// </summary>
    public class VellevanOrder
    {
        /// <summary>
        /// The gateway's reference for the last exchange: the PayPal token after
        /// SetExpressCheckout, the transaction ID after DoExpressCheckoutPayment, or the card
        /// gateway's PNREF. RecordPayment stores it and GetOrder reloads it, which is how
        /// ConfirmPayPalPayment finds the token on a fresh instance.
        /// </summary>
        private string paymentReference;

        /// <summary>An order (command and transaction are not used).</summary>
        public VellevanOrder(SqlCommand command = null, SqlTransaction transaction = null)
        {
        }

        public string OrderNumber { get; set; }
        public Guid AccountID { get; set; }
        public int? BrandID { get; set; }
        public string EmailAddress { get; set; }
        public bool DoNotDeliver { get; set; }
        public bool DoNotDispatch { get; set; }
        /// <summary>
        /// Bill-to strings start empty rather than null, so an order saved without them writes
        /// empty text.
        /// </summary>
        public string BillToFirstName { get; set; } = "";
        public string BillToLastName { get; set; } = "";
        public string BillToAddress1 { get; set; } = "";
        public string BillToAddress2 { get; set; } = "";
        public string BillToCity { get; set; } = "";
        public string BillToState { get; set; } = "";
        public string BillToZip { get; set; } = "";
        public string BillToCountry { get; set; } = "";
        public string BillToPhone { get; set; } = "";
        /// <summary>
        /// The full card number goes only into the gateway request; SaveOrder stores CCMaskedNumber
        /// instead.
        /// </summary>
        public string CCNumber { get; set; }
        public string CCMaskedNumber { get; set; } = "";
        public short CCExpMonth { get; set; }
        public short CCExpYear { get; set; }
        public string CouponCode { get; set; }
        /// <summary>
        /// Maps a gift card code to the amount asked, held as a string that CalculateTotals parses
        /// with the invariant culture ('12.50'). A value that is not a string throws there, and an
        /// unparsable one skips the card.
        /// </summary>
        public Hashtable GiftCardsUsed { get; set; } = new Hashtable();
        public string PaymentGateway { get; set; }
        public string PaymentResult { get; set; }
        public int VerisignResultCode { get; set; }
        public string PayPalURL { get; set; }
        public double ShippingTotal { get; set; }
        public double TaxesTotal { get; set; }
        public double InternationalSurchargeTotal { get; set; }
        public double CouponDiscount { get; set; }
        public double GiftCardAmount { get; set; }
        /// <summary>
        /// Set by the caller and subtracted from the amount due in CalculateTotals.
        /// </summary>
        public double PicabucksAmount { get; set; }
        public double OrderTotal { get; set; }
        /// <summary>Whether an item goes abroad (international delivery) / by express delivery.</summary>
        public bool UsedIDD { get; set; }
        public bool UsedEDD { get; set; }
        public List<VellevanOrderItem> OrderItemList { get; } = new List<VellevanOrderItem>();
        public List<VellevanOrderItem> OrderItems
        {
            get { return OrderItemList; }
        }

        public void AddOrderItem(VellevanOrderItem item)
        {
            OrderItemList.Add(item);
        }

        public double GetSubTotal()
        {
            // Item prices times quantities, before shipping, tax, surcharge and discounts: 2 at
            // 12.50 and 1 at 5.00 give 30.
            return OrderItemList.Sum(i => i.GetItemPrice() * i.OrderQuantity);
        }

        /// <summary>error: empty when every item is a product of the project's type with a quantity, pages and a shipping method for its recipient, and the coupon (if any) may be used.</summary>
        public void ValidateOrder(int productType, int productStyle, ref string error)
        {
            // All problems are gathered rather than stopping at the first. Item numbers in the
            // messages count from 0, a productType of -1 skips the type check, and a MaxPages of 0
            // or less means no page limit.
            StringBuilder errors = new StringBuilder();
            for (int i = 0; i < OrderItemList.Count; i++)
            {
                VellevanOrderItem item = OrderItemList[i];
                if (productType != -1 && item.ProductType != productType)
                {
                    errors.Append("Item " + i + ": product " + item.ProductPK + " is not of the project's type. ");
                }
                if (item.OrderQuantity < 1)
                {
                    errors.Append("Item " + i + ": no quantity. ");
                }
                if (item.MaxPages > 0 && item.PrintedPageCount > item.MaxPages)
                {
                    errors.Append("Item " + i + ": too many pages. ");
                }
                if (Shipping(item) == null)
                {
                    errors.Append("Item " + i + ": no shipping method " + item.ShippingMethod + " to " + item.ShipToCountry + ". ");
                }
            }
            // The coupon is checked only when there are items, because Coupon reads the first
            // item's product type.
            if (!string.IsNullOrEmpty(CouponCode) && OrderItemList.Count > 0 && Coupon() == null)
            {
                errors.Append("Invalid coupon " + CouponCode + ". ");
            }
            error = errors.ToString();
        }

        /// <summary>Stores the order (existing: updates its bill-to and totals), first working out its totals when asked; transaction is not used.</summary>
        public void SaveOrder(SqlTransaction transaction, bool existing, bool calculateTotals)
        {
            if (calculateTotals)
            {
                CalculateTotals();
            }
            // The brand is read from the account row each time the order is saved; with no account
            // row, BrandID becomes null.
            var brand = Sql.Rows("SELECT brandid FROM accounts WHERE accountid = @a", "@a", AccountID);
            BrandID = brand.Count > 0 ? (int?)brand[0]["brandid"] : null;
            // A null BrandID travels as -1 and NULLIF turns it back into NULL on insert. The
            // UPDATE's SET list has no brand, so an existing order keeps its stored one.
            object[] values = { "@n", OrderNumber ?? "", "@a", AccountID, "@brand", BrandID ?? -1, "@email", EmailAddress,
                "@fn", BillToFirstName, "@ln", BillToLastName, "@a1", BillToAddress1, "@a2", BillToAddress2, "@city", BillToCity,
                "@state", BillToState, "@zip", BillToZip, "@country", BillToCountry, "@phone", BillToPhone, "@cc", CCMaskedNumber,
                "@m", CCExpMonth, "@y", CCExpYear, "@coupon", CouponCode, "@sub", GetSubTotal(), "@ship", ShippingTotal, "@tax", TaxesTotal,
                "@sur", InternationalSurchargeTotal, "@disc", CouponDiscount, "@gift", GiftCardAmount, "@pica", PicabucksAmount,
                "@total", OrderTotal, "@idd", UsedIDD, "@edd", UsedEDD, "@dnd", DoNotDeliver, "@dnds", DoNotDispatch,
                "@gw", PaymentGateway, "@res", PaymentResult, "@code", VerisignResultCode };
            const string set = "email = @email, billtofirstname = @fn, billtolastname = @ln, billtoaddress1 = @a1, billtoaddress2 = @a2, " +
                "billtocity = @city, billtostate = @state, billtozip = @zip, billtocountry = @country, billtophone = @phone, ccmaskednumber = @cc, " +
                "ccexpmonth = @m, ccexpyear = @y, couponcode = @coupon, subtotal = @sub, shippingtotal = @ship, taxestotal = @tax, " +
                "surchargetotal = @sur, coupondiscount = @disc, giftcardamount = @gift, picabucksamount = @pica, ordertotal = @total, " +
                "usedidd = @idd, usededd = @edd, donotdeliver = @dnd, donotdispatch = @dnds, paymentgateway = @gw, paymentresult = @res, verisignresultcode = @code";
            // Updating touches only the order row, matched by OrderNumber; items and gift card
            // amounts already stored are not rewritten.
            if (existing)
            {
                Sql.Exec("UPDATE orders SET " + set + " WHERE ordernumber = @n", values);
                return;
            }
            // The database assigns the order number, which the item and gift card rows below then
            // reference.
            OrderNumber = (string)Sql.Scalar("INSERT INTO orders (accountid, brandid, email, billtofirstname, billtolastname, billtoaddress1, " +
                "billtoaddress2, billtocity, billtostate, billtozip, billtocountry, billtophone, ccmaskednumber, ccexpmonth, ccexpyear, couponcode, " +
                "subtotal, shippingtotal, taxestotal, surchargetotal, coupondiscount, giftcardamount, picabucksamount, ordertotal, usedidd, usededd, " +
                "donotdeliver, donotdispatch, paymentgateway, paymentresult, verisignresultcode) VALUES (@a, NULLIF(@brand, -1), @email, @fn, @ln, @a1, @a2, " +
                "@city, @state, @zip, @country, @phone, @cc, @m, @y, @coupon, @sub, @ship, @tax, @sur, @disc, @gift, @pica, @total, @idd, @edd, " +
                "@dnd, @dnds, @gw, @res, @code) RETURNING ordernumber", values);
            // line counts from 0 and is the column GetOrder sorts the items by. The INSERT gives
            // no column list, so the values must follow the orderitems column order.
            for (int line = 0; line < OrderItemList.Count; line++)
            {
                VellevanOrderItem i = OrderItemList[line];
                Sql.Exec("INSERT INTO orderitems VALUES (@n, @line, @fn, @ln, @a1, @a2, @city, @state, @zip, @country, @phone, @method, " +
                    "@project, @projectAccount, @shared, @title, @pages, @product, @style, @page, @sku, @desc, @qty, @layflat, @unit, @base, " +
                    "@ship, @tax, @sur, @total)", "@n", OrderNumber, "@line", line, "@fn", i.ShipToFirstName, "@ln", i.ShipToLastName,
                    "@a1", i.ShipToAddress1, "@a2", i.ShipToAddress2, "@city", i.ShipToCity, "@state", i.ShipToState, "@zip", i.ShipToZip,
                    "@country", i.ShipToCountry, "@phone", i.ShipToPhone, "@method", i.ShippingMethod, "@project", i.ProjectPK,
                    "@projectAccount", i.ProjectAccountID, "@shared", i.UserProjectSharedPK, "@title", i.ProjectTitle, "@pages", i.PrintedPageCount,
                    "@product", i.ProductPK, "@style", i.ProductStylePK, "@page", i.PageID, "@sku", i.VellevanSKU, "@desc", i.ProductDescription,
                    "@qty", (int)i.OrderQuantity, "@layflat", i.LayflatPaper, "@unit", i.GetItemPrice(), "@base", i.BasePrice, "@ship", i.ItemShipping,
                    "@tax", i.ItemTax, "@sur", i.ItemInternationalSurcharge, "@total", i.ItemTotal);
            }
            // giftCardAmounts is filled only by CalculateTotals. With calculateTotals false, it
            // holds whatever an earlier CalculateTotals on this instance left, or nothing.
            foreach (DictionaryEntry card in giftCardAmounts)
            {
                Sql.Exec("INSERT INTO ordergiftcards VALUES (@n, @c, @amount)", "@n", OrderNumber, "@c", card.Key, "@amount", card.Value);
            }
        }

        /// <summary>
        /// The amounts actually applied per card, keyed by code. This, not GiftCardsUsed, is what
        /// SaveOrder stores and RecordPayment later debits.
        /// </summary>
        private readonly Hashtable giftCardAmounts = new Hashtable();

        private void CalculateTotals()
        {
            // The totals are rebuilt from zero each time, while UsedIDD and UsedEDD are only ORed
            // in here, never cleared.
            ShippingTotal = TaxesTotal = InternationalSurchargeTotal = 0;
            foreach (VellevanOrderItem i in OrderItemList)
            {
                var method = Shipping(i);
                // The LEFT JOIN gives a tax rate of 0 when the country has no such state, for
                // example when ShipToState is empty.
                var rates = Sql.Row("SELECT c.surcharge, COALESCE(s.taxrate, 0) AS taxrate FROM countries c LEFT JOIN states s " +
                    "ON s.countryisocode = c.isocode AND s.code = @state WHERE c.isocode = @country", "@state", i.ShipToState ?? "", "@country", i.ShipToCountry);
                double amount = i.GetItemPrice() * i.OrderQuantity;
                // The first copy costs the method's price and each further copy costs
                // additionalprice: price 6, additional 2 and quantity 3 give 6 + 2 * 2 = 10.
                i.ItemShipping = method.Num("price") + method.Num("additionalprice") * (i.OrderQuantity - 1);
                // Tax is charged on the items only, not on shipping or surcharge, and rounded per
                // item: 30 at rate 0.07 gives 2.10.
                i.ItemTax = Math.Round(amount * rates.Num("taxrate"), 2);
                i.ItemInternationalSurcharge = rates.Num("surcharge") * i.OrderQuantity;
                i.ItemTotal = amount + i.ItemShipping + i.ItemTax + i.ItemInternationalSurcharge;
                ShippingTotal += i.ItemShipping;
                TaxesTotal += i.ItemTax;
                InternationalSurchargeTotal += i.ItemInternationalSurcharge;
                // Any item shipped outside US, including one with no country, marks the order as
                // international.
                UsedIDD |= i.ShipToCountry != "US";
                UsedEDD |= i.ShippingMethod == "EXP";
            }
            double subTotal = GetSubTotal();
            var coupon = string.IsNullOrEmpty(CouponCode) ? null : Coupon();
            // Percent off the subtotal plus a fixed amount off, rounded to cents and never more
            // than the subtotal. Subtotal 40 with 10 percent and 5 off gives 4 + 5 = 9; subtotal 6
            // with the same coupon gives 6.
            CouponDiscount = coupon == null ? 0 : Math.Min(subTotal, Math.Round(subTotal * coupon.Num("percentoff") / 100 + coupon.Num("amountoff"), 2));
            // Picabucks come off before the gift cards, and due can go negative if the credits
            // exceed the charges.
            double due = subTotal + ShippingTotal + TaxesTotal + InternationalSurchargeTotal - CouponDiscount - PicabucksAmount;
            GiftCardAmount = 0;
            giftCardAmounts.Clear();
            // Cards are applied in the Hashtable's enumeration order, which does not follow
            // insertion order. When the cards together cover more than is due, which card is drawn
            // down first is not fixed.
            foreach (DictionaryEntry card in GiftCardsUsed)
            {
                var row = Sql.Row("SELECT balance FROM giftcards WHERE code = @c AND active AND (expires IS NULL OR expires >= CURRENT_DATE)", "@c", card.Key);
                double asked;
                // Unknown, inactive or expired codes and amounts that do not parse are skipped,
                // and get no entry in giftCardAmounts.
                if (row != null && double.TryParse((string)card.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out asked))
                {
                    // A card takes the least of what was asked, its balance and what is still due,
                    // never below 0. With 50 due, a card asking 30 with balance 20 takes 20, and
                    // then one asking 40 takes the remaining 30.
                    double amount = Math.Round(Math.Max(0, Math.Min(Math.Min(asked, row.Num("balance")), due - GiftCardAmount)), 2);
                    giftCardAmounts[card.Key] = amount;
                    GiftCardAmount += amount;
                }
            }
            // Never negative. A total of 0 here makes ProcessPayment record the order as paid
            // without calling a gateway.
            OrderTotal = Math.Round(Math.Max(0, due - GiftCardAmount), 2);
        }

        private Dictionary<string, object> Shipping(VellevanOrderItem i)
        {
            // The method row for the item's country, state, product type and subtype and shipping
            // code, with @lang fixed to en. It is null when none matches, which ValidateOrder
            // reports.
            return Sql.Row(DALShipping.MethodsSql + "AND m.code = @code", "@lang", "en", "@country", i.ShipToCountry ?? "", "@type", i.ProductType,
                "@subType", i.ProductSubType, "@state", i.ShipToState ?? "", "@code", i.ShippingMethod ?? "");
        }

        private Dictionary<string, object> Coupon()
        {
            // Matches the coupon against the account and the first item's product type and subtype
            // only. An empty item list throws ArgumentOutOfRangeException here.
            return Sql.Row(DALCoupon.ValidSql, "@c", CouponCode, "@a", AccountID, "@t", OrderItemList[0].ProductType, "@s", OrderItemList[0].ProductSubType);
        }

        /// <summary>
        /// Takes the payment (authorizeOnly: authorizes it) from the card, or sets it up at PayPal (VerisignResultCode 10,
        /// PayPalURL for the buyer); retryOnFailure: asks the gateway once more when it doesn't answer. Nothing is due:
        /// paid. False when the result or the gift cards' balances could not be recorded.
        /// </summary>
        public bool ProcessPayment(bool paypal, bool authorizeOnly, string gateway, bool retryOnFailure)
        {
            // Only an exception leads to the second attempt; any answer, including a refusal,
            // breaks out. After two exceptions, the code is -1 with the last exception's message.
            for (int attempt = retryOnFailure ? 2 : 1; attempt > 0; attempt--)
            {
                try
                {
                    // Nothing is due, so no gateway is called and PaymentGateway keeps its value.
                    if (OrderTotal <= 0)
                    {
                        VerisignResultCode = 0;
                        PaymentResult = "Nothing due";
                    }
                    else if (paypal)
                    {
                        PaymentGateway = "PayPal";
                        NameValueCollection answer = Gateway(PaymentGateway, "METHOD", "SetExpressCheckout", "AMT", Amount(OrderTotal), "INVNUM", OrderNumber);
                        // PayPal's Success moves the order to 10, waiting for the buyer; any other
                        // ACK is stored as 1, a refusal.
                        VerisignResultCode = answer["ACK"] == "Success" ? 10 : 1;
                        PaymentResult = answer["ACK"];
                        paymentReference = answer["TOKEN"];
                        // With no TOKEN in the answer, UrlEncode returns null and the URL is the
                        // configured base alone.
                        PayPalURL = Pilot.Access["PayPalCheckoutURL"] + HttpUtility.UrlEncode(paymentReference);
                    }
                    else
                    {
                        // TRXTYPE A authorizes and S sells. EXPDATE is MMYY, so month 7 with a
                        // year ending in 29 gives 0729. This path sends to gateway but leaves
                        // PaymentGateway as the caller set it, and that is the value RecordPayment
                        // stores.
                        NameValueCollection answer = Gateway(gateway, "TRXTYPE", authorizeOnly ? "A" : "S", "TENDER", "C", "ACCT", CCNumber,
                            "EXPDATE", CCExpMonth.ToString("00") + (CCExpYear % 100).ToString("00"), "AMT", Amount(OrderTotal), "INVNUM", OrderNumber);
                        // A missing or non-numeric RESULT makes int.Parse throw, which counts as
                        // no answer and can be retried.
                        VerisignResultCode = int.Parse(answer["RESULT"]);
                        PaymentResult = answer["RESPMSG"];
                        paymentReference = answer["PNREF"];
                    }
                    break;
                }
                catch (Exception e)
                {
                    VerisignResultCode = -1;
                    PaymentResult = e.Message;
                }
            }
            // Reached after success, refusal or failure alike, so every outcome is written to the
            // order.
            return RecordPayment();
        }

        /// <summary>Completes a PayPal payment the buyer approved (amount in cents; -1: the order's total).</summary>
        public bool ConfirmPayPalPayment(string payerID, int amount)
        {
            // amount is in cents, so 1999 sends 19.99. paymentReference must still hold the
            // SetExpressCheckout token.
            NameValueCollection answer = Gateway("PayPal", "METHOD", "DoExpressCheckoutPayment", "TOKEN", paymentReference, "PAYERID", payerID,
                "AMT", Amount(amount < 0 ? OrderTotal : amount / 100.0), "INVNUM", OrderNumber);
            if (answer["ACK"] != "Success")
            {
                // A failed confirmation returns without recording anything, so the stored order
                // keeps code 10.
                return false;
            }
            VerisignResultCode = 0;
            PaymentResult = "Approved";
            // The token is replaced by the transaction ID, which RecordPayment then stores.
            paymentReference = answer["TRANSACTIONID"];
            return RecordPayment();
        }

        private static string Amount(double amount)
        {
            // Always two decimals with a '.' separator, whatever the thread culture: 12.5 gives
            // '12.50' and 19.999 gives '20.00'.
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static NameValueCollection Gateway(string gateway, params string[] fields)
        {
            NameValueCollection request = new NameValueCollection();
            // fields alternate name and value. An odd count throws IndexOutOfRangeException, and a
            // repeated name keeps its last value.
            for (int i = 0; i < fields.Length; i += 2)
            {
                request[fields[i]] = fields[i + 1];
            }
            using (WebClient client = new WebClient())
            {
                // The Pilot key is the gateway name plus URL, so PayPal reads PayPalURL. The
                // form-encoded reply is decoded as UTF-8 and parsed like a query string, so any
                // field it lacks reads as null.
                return HttpUtility.ParseQueryString(Encoding.UTF8.GetString(client.UploadValues(Pilot.Access[gateway + "URL"], request)));
            }
        }

        private bool RecordPayment()
        {
            try
            {
                Sql.Exec("UPDATE orders SET verisignresultcode = @code, paymentresult = @res, paymentreference = @ref, paymentgateway = @gw " +
                    "WHERE ordernumber = @n", "@code", VerisignResultCode, "@res", PaymentResult, "@ref", paymentReference, "@gw", PaymentGateway, "@n", OrderNumber);
                bool debited = true;
                // Gift cards are debited only when the order is paid (code 0), using the amounts
                // SaveOrder stored for this order number.
                if (VerisignResultCode == 0)
                {
                    foreach (var card in Sql.Rows("SELECT code, amount FROM ordergiftcards WHERE ordernumber = @n", "@n", OrderNumber))
                    {
                        // The balance check keeps a card from going below zero. A card that lacks
                        // the amount is not debited and makes the result false, while the other
                        // cards are still debited.
                        debited &= Sql.Exec("UPDATE giftcards SET balance = balance - @amount WHERE code = @c AND balance >= @amount",
                            "@amount", card["amount"], "@c", card["code"]) > 0;
                    }
                }
                return debited;
            }
            catch (Exception)
            {
                // Any database error, including one raised after some cards were debited, reports
                // false.
                return false;
            }
        }

        /// <summary>Reads a stored order with its items.</summary>
        public bool GetOrder(string orderNumber)
        {
            var rows = Sql.Rows("SELECT * FROM orders WHERE ordernumber = @n", "@n", orderNumber ?? "");
            if (rows.Count == 0)
            {
                return false;
            }
            var o = rows[0];
            OrderNumber = o.Str("ordernumber");
            AccountID = (Guid)o["accountid"];
            BrandID = (int?)o["brandid"];
            EmailAddress = o.Str("email");
            BillToFirstName = o.Str("billtofirstname");
            BillToLastName = o.Str("billtolastname");
            BillToAddress1 = o.Str("billtoaddress1");
            BillToAddress2 = o.Str("billtoaddress2");
            BillToCity = o.Str("billtocity");
            BillToState = o.Str("billtostate");
            BillToZip = o.Str("billtozip");
            BillToCountry = o.Str("billtocountry");
            BillToPhone = o.Str("billtophone");
            CCMaskedNumber = o.Str("ccmaskednumber");
            // Columns are cast directly, so they must hold exactly these types: ccexpmonth as
            // short, the flags as bool, verisignresultcode as int.
            CCExpMonth = (short)o["ccexpmonth"];
            CCExpYear = (short)o["ccexpyear"];
            CouponCode = o.Str("couponcode");
            ShippingTotal = o.Num("shippingtotal");
            TaxesTotal = o.Num("taxestotal");
            InternationalSurchargeTotal = o.Num("surchargetotal");
            CouponDiscount = o.Num("coupondiscount");
            GiftCardAmount = o.Num("giftcardamount");
            PicabucksAmount = o.Num("picabucksamount");
            OrderTotal = o.Num("ordertotal");
            UsedIDD = (bool)o["usedidd"];
            UsedEDD = (bool)o["usededd"];
            DoNotDeliver = (bool)o["donotdeliver"];
            DoNotDispatch = (bool)o["donotdispatch"];
            PaymentGateway = o.Str("paymentgateway");
            PaymentResult = o.Str("paymentresult");
            paymentReference = o.Str("paymentreference");
            VerisignResultCode = (int)o["verisignresultcode"];
            // Items are replaced in line order, not appended; CCNumber and GiftCardsUsed are not
            // read back.
            OrderItemList.Clear();
            foreach (var r in Sql.Rows("SELECT * FROM orderitems WHERE ordernumber = @n ORDER BY line", "@n", OrderNumber))
            {
                OrderItemList.Add(new VellevanOrderItem(r));
            }
            return true;
        }

        /// <summary>The dealer and sales representative of a (yearbook) order; empty when it has none.</summary>
        public void GetDealerInfoByOrderNumber(out string dealerName, out string salesRep)
        {
            // Looks the order up by this instance's OrderNumber; no row or a null column gives
            // empty strings.
            var rows = Sql.Rows("SELECT dealername, salesrep FROM orders WHERE ordernumber = @n", "@n", OrderNumber ?? "");
            dealerName = rows.Count > 0 ? rows[0].Str("dealername") ?? "" : "";
            salesRep = rows.Count > 0 ? rows[0].Str("salesrep") ?? "" : "";
        }

        /// <summary>The items with those of the same recipient and SKU taken together, by recipient.</summary>
        public VellevanOrderItem[] AggregateOrderItemsByRecipientSKU()
        {
            // Items are grouped first by recipient, then by SKU, unit price and title, and both
            // groupings keep first-appearance order. Each group folds its later items into
            // First().Copy() through Add. Two items of SKU X at 10 titled Book for one recipient
            // give one entry, while the same SKU at 12 gives a second.
            return OrderItemList.GroupBy(i => i.RecipientKey).SelectMany(recipient => recipient.GroupBy(i => i.VellevanSKU + "|" + i.GetItemPrice() + "|" + i.ProjectTitle)
                .Select(same => same.Skip(1).Aggregate(same.First().Copy(), (sum, i) => sum.Add(i)))).ToArray();
        }
    }
}
