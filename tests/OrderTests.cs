/*
 * Runs the checkout through the shop helper endpoint, using Helper, AddAddress and Script from
 * ShopTests through the static using. Card payments are checked against a local stub payment
 * service, and the sent mail is read back from a local mail catcher. Buyer sets up, in order, an
 * account, an uploaded project, an address and a saved card, and its Order method posts action 11
 * with a fixed one-book basket. A card is declined until Approve tells the stub to accept that
 * card number or order number. Tests then compare the reply with the orders and rendererjobs rows
 * and the captured mail.
 */
using System.Net;
using System.Xml.Linq;
using Xunit;
using static VellevanX.Tests.ShopTests;

namespace VellevanX.Tests;

/// <summary>Orders of a stored project: payment by card or PayPal, totals, the render job, the mail and the order pages.</summary>
public class OrderTests
{
    private sealed class Buyer
    {
        public Editor Editor;
        /// <summary>
        /// A random 16-digit number starting with 4. NextInt64 excludes its upper bound, so the
        /// other 15 digits run from 100000000000000 to 999999999999998. Because each buyer has its
        /// own number, an approval given in one test never applies to another.
        /// </summary>
        public string ClientID, ProjectID, AddressID, CardID, Card = "4" + Random.Shared.NextInt64(100000000000000, 999999999999999);

        /// <summary>
        /// ClientID is set before the upload because the project XML carries it. The address id
        /// comes from labelID, and action 8 with paymentID 0 saves the card as a new default
        /// payment option.
        /// </summary>
        public static async Task<Buyer> New(string state = "CA", string country = "US", string address = "1 Main St", string title = "Trip")
        {
            var b = new Buyer { Editor = await Editor.New(), ClientID = Guid.NewGuid().ToString() };
            b.ProjectID = await b.Editor.Upload(Editor.ProjectXML(b.ClientID, Guid.NewGuid().ToString(), name: title));
            b.AddressID = (string)(await AddAddress(b.Editor.Token, state, country, address: address)).Element("labelID");
            b.CardID = (string)XElement.Parse(await Helper("8", ("token", b.Editor.Token), ("paymentID", "0"), ("card", b.Card), ("expiresMonth", "12"),
                ("expiresYear", "2030"), ("defaultPayment", "true"), ("newPaymentOption", "true"))).Element("id");
            return b;
        }

        /// <summary>
        /// The suffixes 0 and 0_0 index the first recipient and its first product. The project is
        /// named by ClientID, not by the numeric project id. Extra pairs in more are appended,
        /// which is how tests add a coupon, gift cards or the paypal flag.
        /// </summary>
        public Task<string> Order(string method = "STD", params (string, string)[] more) =>
            Helper("11", new[] { ("token", Editor.Token), ("billingID", AddressID), ("paymentID", CardID), ("confirmationEmail", Editor.Email),
                ("projectID", ClientID), ("recipient0", AddressID), ("shippingMethod0", method), ("productID0_0", "PB8X8"), ("quantity0_0", "1"),
                ("style0_0", "HARD") }.Concat(more).ToArray());
    }

    private static Task Approve(string key) => new HttpClient().PostAsync("http://127.0.0.1:9131/approve?key=" + key, null);

    [Fact]
    public async Task OrderIsDeclinedThenPaidQueuedMailedAndShown()
    {
        // The title is written with entities inside the XML, so the stored name is "Tom & Jerry
        // <3". The test checks that the order reply decodes it and the receipt escapes it again.
        Buyer b = await Buyer.New(title: "Tom &amp; Jerry &lt;3");
        // Action 6 lists the shipping methods for a US and CA address and product type 101, and
        // STD must be among them.
        Assert.Contains("STD", await Helper("6", ("country", "US"), ("state", "CA"), ("productType", "101")));
        // Before approval, the order is declined with 17. The orders row is still written, holding
        // the stub's result code 12.
        XElement declined = XElement.Parse(await b.Order());
        Assert.Equal("17", (string)declined.Element("Result"));
        Assert.Equal(12, Db.Scalar("SELECT verisignresultcode FROM orders WHERE ordernumber = $1", (string)declined.Element("orderNumber")));

        await Approve(b.Card);
        XElement paid = XElement.Parse(await b.Order());
        Assert.Equal("0", (string)paid.Element("Result"));
        XElement order = paid.Element("Order");
        string number = (string)order.Element("orderNumber");
        // The subtotal, shipping and tax add up to the total: 39.99 + 7.99 + 2.9 = 50.88. Tax is
        // serialized without a trailing zero.
        Assert.Equal(("39.99", "7.99", "2.9", "50.88"), ((string)order.Element("orderSubTotal"), (string)order.Element("orderShipping"),
            (string)order.Element("orderTax"), (string)order.Element("orderTotal")));
        Assert.Equal("PB8X8-HARD", (string)order.Descendants("itemSKU").Single());
        Assert.Equal("Tom & Jerry <3", (string)order.Descendants("itemTitle").Single());
        // The paid order queues a render job with status Q, keyed by the order number and the
        // project's numeric key.
        Assert.Equal("Q", Db.Scalar("SELECT status FROM rendererjobs WHERE ordernumber = $1 AND userprojectpk = $2", number, long.Parse(b.ProjectID)));
        // The mail catcher returns all captured messages, so these checks look for this buyer's
        // address and order number anywhere in them.
        string mail = await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email");
        Assert.Contains(b.Editor.Email, mail);
        Assert.Contains(number, mail);

        string confirmation = "Server/Web/OrderConfirmation.aspx?orderNumber=" + number + "&token=";
        // The receipt link in the mail carries the order number and a token. That token is cut out
        // with the regex and used to open the confirmation page.
        string receipt = await Web.Get(confirmation + System.Text.RegularExpressions.Regex.Match(mail, $"orderNumber={number}&token=([A-Za-z0-9%]+)").Groups[1].Value);
        Assert.Contains(">" + number + "<", receipt);
        Assert.Contains("US $50.88", receipt);
        Assert.Contains("xxxx-xxxx-xxxx-" + b.Card[^4..], receipt);
        Assert.Contains("Tom &amp; Jerry &lt;3", receipt);
        // A token from another account, or no token at all, must not show the order.
        Assert.DoesNotContain(number, await Web.Get(confirmation + WebUtility.UrlEncode((await Editor.New()).Token)));
        Assert.DoesNotContain(number, await Web.Get(confirmation));
    }

    [Fact]
    public async Task PayPalOrderWaitsForTheBuyersApproval()
    {
        Buyer b = await Buyer.New();
        // Paying with PayPal answers 18 with a checkout URL from the stub instead of charging the
        // card.
        XElement waiting = XElement.Parse(await b.Order(more: ("paypal", "1")));
        Assert.Equal("18", (string)waiting.Element("Result"));
        string number = (string)waiting.Descendants("orderNumber").Single();
        Assert.StartsWith("http://127.0.0.1:9131/paypal/checkout?token=EC-", (string)waiting.Descendants("paypalURL").Single());
        // Before approval, action 15 with postprocess reports cancelled and without it answers 3.
        // After Approve(number), the same call completes the order: it answers 0, records Paypal
        // as the masked card number and queues the render job.
        Assert.Contains("cancelled", await Helper("15", ("orderNumber", number), ("postprocess", "1")));
        Assert.Equal("3", Web.Result(await Helper("15", ("orderNumber", number))));
        await Approve(number);
        XElement paid = XElement.Parse(await Helper("15", ("orderNumber", number)));
        Assert.Equal(("0", "Paypal"), ((string)paid.Element("Result"), (string)Db.Scalar("SELECT ccmaskednumber FROM orders WHERE ordernumber = $1", number)));
        Assert.Equal("Q", Db.Scalar("SELECT status FROM rendererjobs WHERE ordernumber = $1", number));
        // A second completion of the finished order answers 3, and a call with no order number
        // answers 35.
        Assert.Equal("3", Web.Result(await Helper("15", ("orderNumber", number))));
        Assert.Equal("35", Web.Result(await Helper("15")));
    }

    [Fact]
    public async Task TotalsTakeCouponGiftCardAndInternationalCharges()
    {
        Buyer b = await Buyer.New("ON", "CA");
        // One code serves as both a gift card with balance 10 and a 10 percent coupon for this
        // account.
        string code = ("T" + Guid.NewGuid().ToString("N")[..12]).ToUpper();
        Db.Scalar("INSERT INTO giftcards (code, balance) VALUES ($1, 10)", code);
        Db.Scalar("INSERT INTO coupons (code, accountid, percentoff) VALUES ($1, $2::uuid, 10)", code, b.Editor.AccountID);
        await Approve(b.Card);
        // The coupon is sent in lower case to show the match ignores case. The gift card entry
        // asks for 25, but only the card's balance of 10 is applied; the list also contains an
        // entry without an amount.
        XElement order = XElement.Parse(await b.Order("INT", ("couponCode", code.ToLower()), ("giftCardsUsed", code + "|25,bad"))).Element("Order");
        Assert.Equal(("4", "10", "5", "45.98"), ((string)order.Element("orderDiscount"), (string)order.Element("orderGiftCard"),
            (string)order.Element("orderTax"), (string)order.Element("orderTotal")));
        // An international order is flagged with orderUsedIDD, and the gift card is drained to a
        // balance of 0.
        Assert.Equal(("True", 0m), ((string)order.Element("orderUsedIDD"), (decimal)Db.Scalar("SELECT balance FROM giftcards WHERE code = $1", code)));
    }

    [Fact]
    public async Task WrongOrdersAreRefused()
    {
        Buyer b = await Buyer.New();
        Buyer other = await Buyer.New();
        await Approve(b.Card);
        // An unknown coupon refuses the whole order with 3, and so do a missing project and
        // recipient, another account's billing address, or another account's project.
        Assert.Equal("3", Web.Result(await b.Order("STD", ("couponCode", "NOSUCH"))));
        Assert.Equal("3", Web.Result(await Helper("11", ("token", b.Editor.Token), ("billingID", b.AddressID), ("paymentID", b.CardID))));
        Assert.Equal("3", Web.Result(await Helper("11", ("token", b.Editor.Token), ("billingID", other.AddressID), ("paymentID", b.CardID))));
        Assert.Equal("3", Web.Result(await new Buyer { Editor = b.Editor, ClientID = other.ClientID, AddressID = b.AddressID, CardID = b.CardID }.Order()));
        // A bad token answers 6 before anything else is checked.
        Assert.Equal("6", Web.Result(await Helper("11", ("token", "bad"))));
        // No orders row exists for this account at all. This matters because a declined order
        // still writes a row, as the first test shows, so the refusals above happen before any
        // order is stored.
        Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM orders o JOIN accounts a ON a.accountid = o.accountid WHERE a.email = $1", b.Editor.Email));
    }

    [Fact]
    public async Task ProjectPricingAndOrderPages()
    {
        Buyer b = await Buyer.New();
        string token = WebUtility.UrlEncode(b.Editor.Token);
        XElement pricing = XElement.Parse(await Web.Get($"GetUserProjectStorePricing.aspx?token={token}&projectID={b.ProjectID}"));
        // The project pricing page lists PB8X8 at 29.99. Project id 0 answers 34 and a bad token
        // answers 2.
        Assert.Equal("29.99", (string)pricing.Descendants("Product").Single(p => (string)p.Attribute("id") == "PB8X8").Attribute("price"));
        Assert.Equal("34", Web.Result(await Web.Get($"GetUserProjectStorePricing.aspx?token={token}&projectID=0")));
        Assert.Equal("2", Web.Result(await Web.Get($"GetUserProjectStorePricing.aspx?token=bad&projectID={b.ProjectID}")));
        // A version whose page id contains a backslash checks that the ids embedded in the page's
        // script survive intact.
        await b.Editor.Upload(Editor.ProjectXML(b.ClientID, Guid.NewGuid().ToString()).Replace("page id=\"p1\"", "page id=\"p\\1\""));
        string prints = await Web.Get($"Server/Web/OrderPrints.aspx?installationID={Db.Installation}&token={token}&projectID={b.ClientID}");
        // OrderPrints writes the page count, the pages XML and the recipients XML into script
        // variables, which Script pulls back out.
        Assert.Contains("var projectPages = 2;", prints);
        Assert.Contains("<Page id=\"p\\1\" />", Script(prints, "projectPagesXML"));
        Assert.Equal("1 Main St", (string)XElement.Parse(Script(prints, "recipientsXML")).Element("Address").Attribute("address"));
        // An address with a backslash is added and is expected as the last recipient.
        await AddAddress(b.Editor.Token, address: "Apt 5 \\ B");
        prints = await Web.Get($"Server/Web/OrderPrints.aspx?installationID={Db.Installation}&token={token}&projectID={b.ClientID}");
        Assert.Equal("Apt 5 \\ B", (string)XElement.Parse(Script(prints, "recipientsXML")).Elements("Address").Last().Attribute("address"));
        Buyer odd = await Buyer.New();
        // A project of type 999 gets a redirect to the error page with an order options message,
        // and an unknown installation also ends on the error page.
        await odd.Editor.Upload(Editor.ProjectXML(odd.ClientID, Guid.NewGuid().ToString()).Replace("type=\"101\"", "type=\"999\""));
        Assert.Contains("ErrorPage.aspx?msg=Order+options", await Web.Get($"Server/Web/OrderPrints.aspx?installationID={Db.Installation}&token={WebUtility.UrlEncode(odd.Editor.Token)}&projectID={odd.ClientID}"));
        Assert.Contains("ErrorPage", await Web.Get($"Server/Web/OrderPrints.aspx?installationID={Guid.NewGuid()}&token={token}&projectID={b.ClientID}"));
    }
}
