/*
 * Tests the shop through its public pages. The product and shipping feeds are checked by language
 * and destination. Helper calls OrderHelper.aspx, whose ID picks the operation (in these tests: 3
 * states, 4 save address, 6 shipping options, 7 and 8 list and save cards, 9 list addresses, 10
 * delete card, 12 gift card, 13 coupon, 14 delete address). AddAddress builds the full address
 * form that several tests need. The checkout's HTML forms are checked to render only for the
 * token's own installation. The order page's script variables are read back with Script, the way a
 * browser would decode them. Most tests start from a fresh token from Db.Token, so each account
 * begins empty.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>The shop's feeds, the checkout's addresses, cards, gift cards and coupons, and its forms.</summary>
public class ShopTests
{
    /// <summary>Calls OrderHelper.aspx as the checkout does: ID and the fields, in the query string.</summary>
    public static Task<string> Helper(string id, params (string name, string value)[] fields) =>
        Web.Get("Server/Web/OrderHelper.aspx?ID=" + id + string.Concat(fields.Select(f => "&" + f.name + "=" + Uri.EscapeDataString(f.value ?? ""))));

    /// <summary>Adds a billing and shipping address (with a card when given) and answers the result.</summary>
    public static Task<XElement> AddAddress(string token, string state = "NY", string country = "US", string card = null, string address = "1 Main St") =>
        Helper("4", new[] { ("token", token), ("labelID", "0"), ("title", "Ms."), ("firstname", "Ann"), ("lastname", "Lee"), ("address", address),
            ("address2", ""), ("city", "Town"), ("state", state), ("zipcode", "10001"), ("countryisocode", country), ("phone", "555-0100"),
            ("billing", "true"), ("shipping", "true"), ("defaultAddress", "true"), ("newAddress", "true"), ("editingMode", "0") }
            .Concat(card == null ? [] : new[] { ("card", card), ("expiresMonth", "12"), ("expiresYear", "2030"), ("defaultPayment", "true"), ("newPaymentOption", "true") })
            .ToArray()).ContinueWith(t => XElement.Parse(t.Result));

    /// <summary>The value of a string variable in a page's script, as the browser reads it.</summary>
    public static string Script(string page, string name) =>
        System.Text.Json.JsonSerializer.Deserialize<string>("\"" + Regex.Match(page, $@"var {name} = (['""])((?:\\.|(?!\1).)*)\1;").Groups[2].Value + "\"");

    [Fact]
    public async Task ProductFeedsAnswerProductsByLanguage()
    {
        // The app feed gives names in the language asked for, here French.
        XElement app = XElement.Parse(await Web.Get("Product.aspx?lang=fr"));
        Assert.Equal("Livre photo carré 8x8", app.Elements("Product").Single(p => (string)p.Attribute("id") == "PB8X8").Attribute("name").Value);
        Assert.Contains(app.Elements("Product"), p => (string)p.Attribute("id") == "YB8X11");
        XElement www = XElement.Parse(await Web.Get("WWWProduct.aspx?lang=en"));
        // YB8X11 appears in the app feed but not in the web feed.
        Assert.DoesNotContain(www.Elements("Product"), p => (string)p.Attribute("id") == "YB8X11");
        Assert.Equal("Square photo book 8x8", www.Elements("Product").First().Attribute("name").Value);
    }

    [Fact]
    public async Task ShippingFeedsAnswerTheDestinationsMethods()
    {
        XElement hawaii = XElement.Parse(await Web.Get("WWWShipping.aspx?p=PB8X8&c=US&s=HI"));
        // Hawaii's standard shipping for PB8X8 costs 12.99.
        Assert.Equal("12.99", hawaii.Elements().Single(o => (string)o.Attribute("code") == "STD").Attribute("price").Value);
        XElement options = XElement.Parse(await Helper("6", ("country", "US"), ("state", "NY"), ("productType", "101")));
        // Options for New York come in the order STD, then EXP, and STD comes first at 7.99.
        Assert.Equal(new[] { "STD", "EXP" }, options.Elements().Select(o => (string)o.Attribute("code")));
        Assert.Equal("7.99", (string)options.Elements().First().Attribute("price"));
        // With no state, the shipping operation answers an empty body instead of XML.
        Assert.Equal("", await Helper("6", ("country", "US"), ("productType", "101")));
        // The web shipping page, given only a product, answers an HTML form.
        Assert.Contains("<form", await Web.Get("WWWShipping.aspx?p=PB8X8"));
    }

    [Fact]
    public async Task StatesOfACountry()
    {
        XElement states = XElement.Parse(await Helper("3", ("country", "CA")));
        Assert.Contains(states.Elements(), s => (string)s.Attribute("code") == "ON" && (string)s.Attribute("name") == "Ontario");
        // With no country, the states operation answers an empty body.
        Assert.Equal("", await Helper("3"));
    }

    [Fact]
    public async Task AddressWithCardIsKeptAndListed()
    {
        string token = await Db.Token();
        // The address begins with "PO Box", which the listing should flag, and it carries a card.
        XElement added = await AddAddress(token, card: "4111111111111111", address: "PO Box 12");
        Assert.Equal("0", (string)added.Element("Result"));
        // The answer's id is the new card's payment key; the address has its own labelID.
        int cardID = (int)added.Element("id");
        XElement address = XElement.Parse(await Helper("9", ("token", token))).Element("Address");
        Assert.Equal("PO Box 12", (string)address.Attribute("address"));
        Assert.Equal("true", (string)address.Attribute("isPOBox"));
        XElement cards = XElement.Parse(await Helper("7", ("token", token)));
        // The card's label masks everything but its last four digits.
        Assert.Equal("xxxx-xxxx-xxxx-1111", (string)cards.Descendants("PaymentOption").Single().Attribute("label"));
        string stored = (string)Db.Scalar("SELECT creditcardnumber FROM accountpayments WHERE paymentpk = $1", cardID);
        // The stored card number does not contain its leading digits in plain form.
        Assert.DoesNotContain("4111", stored);
        // A bad token gives 6.
        Assert.Equal("6", Web.Result(await Helper("4", ("token", "bad"), ("labelID", "0"))));
        // A new address with only the required flags and none of its fields gives 3.
        Assert.Equal("3", Web.Result(await Helper("4", ("token", token), ("labelID", "0"), ("newAddress", "true"))));
    }

    [Fact]
    public async Task AddressIsEditedAndDeletedByRole()
    {
        string token = await Db.Token();
        XElement added = await AddAddress(token);
        string id = (string)added.Element("labelID");
        // In the add answer isPOBox is 0, while the address listing reports it as true or false.
        Assert.Equal("0", (string)added.Element("isPOBox"));
        // The edit is keyed by labelID. It sends shipping only and leaves billing out.
        Assert.Equal("0", Web.Result(await Helper("4", ("token", token), ("labelID", id), ("firstname", "Bo"), ("lastname", "Lee"), ("address", "2 Elm St"),
            ("city", "Town"), ("state", "NY"), ("zipcode", "10001"), ("countryisocode", "US"), ("phone", "555"), ("shipping", "true"),
            ("defaultAddress", "false"), ("newAddress", "false"), ("editingMode", "0"))));
        XElement address = XElement.Parse(await Helper("9", ("token", token))).Element("Address");
        Assert.Equal("Bo", (string)address.Attribute("firstName"));
        // Billing is still true after the edit, so a role left out of an edit is not cleared.
        Assert.Equal("true", (string)address.Attribute("billing"));
        // Mode 0 removes the address from the listing.
        Assert.Equal("0", Web.Result(await Helper("14", ("token", token), ("labelID", id), ("mode", "0"))));
        Assert.Empty(XElement.Parse(await Helper("9", ("token", token))).Elements());
        // Mode 1 still succeeds once on the same label; a second mode 1 fails with "Error Deleting
        // Record".
        Assert.Equal("0", Web.Result(await Helper("14", ("token", token), ("labelID", id), ("mode", "1"))));
        Assert.Contains("Error Deleting Record", await Helper("14", ("token", token), ("labelID", id), ("mode", "1")));
    }

    [Fact]
    public async Task PaymentOptionsAreAddedUpdatedAndDeleted()
    {
        // A fresh account, so the card lookups below find only this test's card.
        string token = await Db.Token();
        (string, string)[] card(string id, string number, string month, string isNew) =>
            [("token", token), ("paymentID", id), ("card", number), ("expiresMonth", month), ("expiresYear", "2031"), ("defaultPayment", "true"), ("newPaymentOption", isNew)];
        // paymentID 0 with newPaymentOption true adds a card and answers its id.
        string id = (string)XElement.Parse(await Helper("8", card("0", "5500000000000004", "3", "true"))).Element("id");
        // The update sends an empty number, and the card keeps its number: the label still ends
        // 0004, and only the month changes to 4.
        Assert.Equal("0", Web.Result(await Helper("8", card(id, "", "4", "false"))));
        XElement option = XElement.Parse(await Helper("7", ("token", token))).Descendants("PaymentOption").Single();
        Assert.Equal(("xxxx-xxxx-xxxx-0004", "4"), ((string)option.Attribute("label"), (string)option.Attribute("expiresMonth")));
        // An update of a payment key that does not exist gives "Error Adding Record".
        Assert.Equal("Error Adding Record", (string)XElement.Parse(await Helper("8", card("999999", "", "4", "false"))).Element("ErrorDescription"));
        // Deleting a card needs the installation ID as well as the token.
        Assert.Equal("0", Web.Result(await Helper("10", ("token", token), ("installationID", Db.Installation), ("paymentID", id))));
        Assert.Empty(XElement.Parse(await Helper("7", ("token", token))).Descendants("PaymentOption"));
        // Deleting the same card again gives 3.
        Assert.Equal("3", Web.Result(await Helper("10", ("token", token), ("installationID", Db.Installation), ("paymentID", id))));
        // Without installationID, the delete answers 6, the same code as a bad token.
        Assert.Equal("6", Web.Result(await Helper("10", ("token", token), ("paymentID", id))));
    }

    [Fact]
    public async Task GiftCardsAndCouponsAnswerWhenUsable()
    {
        string token = await Db.Token();
        // "GC" plus 10 hex characters, upper-cased, so the code is unique to this test.
        string code = ("GC" + Guid.NewGuid().ToString("N")[..10]).ToUpper();
        Db.Scalar("INSERT INTO giftcards (code, balance) VALUES ($1, 25)", code);
        // A balance of 25 is answered with two decimals, "25.00".
        Assert.Equal("25.00", (string)XElement.Parse(await Helper("12", ("token", token), ("code", code))).Element("GiftCard").Attribute("balance"));
        // An unknown gift card code gives 2.
        Assert.Equal("2", Web.Result(await Helper("12", ("token", token), ("code", "NOSUCH"))));
        // A coupon is given the same code, for product type 101 at 10 percent off.
        Db.Scalar("INSERT INTO coupons (code, producttype, percentoff) VALUES ($1, 101, 10)", code);
        // The coupon is found by its lower-cased code, so coupon codes are matched without regard
        // to case.
        XElement coupon = XElement.Parse(await Helper("13", ("token", token), ("couponCode", code.ToLower()), ("productType", "101"), ("productSubType", "1")));
        Assert.Equal("10.00", (string)coupon.Element("Coupon").Attribute("percentOff"));
        // The same coupon for another product type gives 2.
        Assert.Equal("2", Web.Result(await Helper("13", ("token", token), ("couponCode", code), ("productType", "102"), ("productSubType", "5"))));
        // A bad token gives 6.
        Assert.Equal("6", Web.Result(await Helper("12", ("token", "x"), ("code", code))));
    }

    [Fact]
    public async Task FormsRenderForTheTokensInstallationOnly()
    {
        // The token is escaped because it is placed directly in query strings.
        string token = Uri.EscapeDataString(await Db.Token());
        string address = await Web.Get($"Server/Web/Address.aspx?installationID={Db.Installation}&token={token}&mode=1&isFirst=1");
        Assert.Contains("Add Billing Address", address);
        Assert.Contains("Also make this my billing address", await Web.Get($"Server/Web/Address.aspx?installationID={Db.Installation}&token={token}&mode=0&isFirst=0"));
        Assert.Contains("id=\"form1\"", await Web.Get($"Server/Web/Giftcard.aspx?installationID={Db.Installation}&token={token}"));
        Assert.Contains("name=\"cardNumber\"", await Web.Get($"Server/Web/PaymentOption.aspx?installationID={Db.Installation}&token={token}&isFirst=1"));
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString(), imageID = Guid.NewGuid().ToString();
        // Uploads a fixture image whose bytes the thumbnail URL should later serve.
        Assert.Equal("0", Web.Result(await ImageTests.Upload(editor.Token, imageID, "srgb.jpg", ("fileType", "0"))));
        // The first page's id is set to the uploaded image's ID so that the order page finds a
        // thumbnail. The cover value holds a quote, a closing script tag and a backslash, to check
        // how the page escapes strings inside its script.
        await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()).Replace("page id=\"p1\"", $"page id=\"{imageID}\"")
            .Replace("cover=\"linen\"", "cover=\"x&quot;y&lt;/script&gt;\\\""));
        // The address holds a backslash, which must survive both the script string and the
        // embedded XML.
        await AddAddress(editor.Token, address: "Apt 5 \\ B");
        string order = $"Server/Web/Order.aspx?installationID={Db.Installation}&token={Uri.EscapeDataString(editor.Token)}&projectID=";
        string orderPage = await Web.Get(order + clientID);
        // A new account's balance shows as 0.00.
        Assert.Contains("var picabucksBalance = 0.00;", orderPage);
        string thumbnailURL = Regex.Match(orderPage, "var thumbnailURL = \"([^\"]*)\";").Groups[1].Value;
        // The thumbnail URL serves exactly the uploaded fixture's bytes.
        Assert.Equal(ImageTests.Fixture("srgb.jpg"), await new HttpClient().GetByteArrayAsync(thumbnailURL));
        // Decoding defaultCover gives back the raw cover text, quote, tag and backslash included.
        Assert.Equal("x\"y</script>\\", Script(orderPage, "defaultCover"));
        // recipientsXML decodes to XML that parses, with the backslash in the address kept.
        Assert.Equal("Apt 5 \\ B", (string)XElement.Parse(Script(orderPage, "recipientsXML")).Element("Address").Attribute("address"));
        string noThumbnail = Guid.NewGuid().ToString();
        await editor.Upload(Editor.ProjectXML(noThumbnail, Guid.NewGuid().ToString()));
        string plainPage = await Web.Get(order + noThumbnail);
        // A project with no matching image gives an empty thumbnailURL, and the page still
        // renders.
        Assert.Equal("", Script(plainPage, "thumbnailURL"));
        Assert.Contains("var orderOptionsXML", plainPage);
        // An unknown project ID sends the page to ErrorPage with a "Couldn…" message.
        Assert.Contains("ErrorPage.aspx?msg=Couldn", await Web.Get(order + Guid.NewGuid()));
        string[] art = ["ok.jpg", "back.jpg", "delete.jpg", "continue.jpg", "Vellevan_order_confirmation.png", "yb_email_order_confirm_header_0413.jpg"];
        foreach (string image in art.Select(name => "Server/Web/images/" + name).Append("Images/notfound.gif"))
        {
            // Each static image is served with an image/ content type.
            Assert.StartsWith("image/", (await Web.Client.GetAsync(image)).Content.Headers.ContentType.MediaType);
        }
        foreach (string page in new[] { "Address.aspx?mode=0&isFirst=0&", "Giftcard.aspx?", "PaymentOption.aspx?isFirst=1&" })
        {
            // A token used with an installation ID that is not its own sends each form to
            // ErrorPage with an "Invalid…" message.
            Assert.Contains("ErrorPage.aspx?msg=Invalid", await Web.Get($"Server/Web/{page}installationID={Guid.NewGuid()}&token={token}"));
        }
    }

    [Fact]
    public async Task ShoppingCartListsTheAccountsItemsOfAType()
    {
        // A new account and login, so its cart holds only the row inserted below.
        string email = Db.NewAccount("pw");
        string token = Uri.EscapeDataString(await Db.Login(email));
        Guid client = Guid.NewGuid();
        // Adds a cart item of type 2 with quantity 3, keyed by the account's ID, which is looked
        // up by email.
        Db.Scalar("INSERT INTO shoppingcartitems (accountid, userprojectclientid, quantity, shoppingcarttypeid) " +
            "SELECT accountid, $2, 3, 2 FROM accounts WHERE email = $1", email, client);
        // With no shoppingCartTypeID, the cart lists the type-2 item.
        XElement cart = XElement.Parse(await Web.Get($"GetAccountShoppingCart.aspx?installationID={Db.Installation}&token={token}"));
        XElement item = cart.Descendants("Item").Single();
        Assert.Equal((client.ToString(), "3"), ((string)item.Attribute("clientID"), (string)item.Attribute("quantity")));
        // Asking for type 1 gives no items.
        Assert.Empty(XElement.Parse(await Web.Get($"GetAccountShoppingCart.aspx?installationID={Db.Installation}&token={token}&shoppingCartTypeID=1")).Descendants("Item"));
        // An installation ID that is not the token's own gives 2.
        Assert.Equal("2", Web.Result(await Web.Get($"GetAccountShoppingCart.aspx?installationID={Guid.NewGuid()}&token={token}")));
    }
}
