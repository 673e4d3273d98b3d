/*
 * Drives the theme admin services over HTTP and then checks what the public feeds serve. Themes
 * are added as gzipped XML form posts, updated, set to status P, sorted within a category, and
 * read back through the navigation, single-theme and background feeds. Each test picks a random
 * product type from 1000 to 999999 so that its rows stay apart from other runs. The helpers Doc,
 * Post, Theme and Published build and send documents and find results by id. Later tests follow
 * the gzipped MDS feed and the S3 publish step, and check each error the admin pages answer.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>MDS themes through the admin pages, and the editor's theme feeds.</summary>
public class ThemeTests
{
    /// <summary>
    /// Passed to Db.Token to get a token the theme admin pages accept; a plain Db.Token() token is
    /// refused with code 2 or an access message.
    /// </summary>
    const int UploadTheme = 8;

    /// <summary>
    /// Builds a Theme with one background whose file names come from its id, so Doc("Sun", "ab")
    /// gives ab.jpg, ab_lo.jpg and ab_th.jpg. The id attribute is written only when given, because
    /// UpdateTheme needs it to find the theme while AddTheme makes a new one.
    /// </summary>
    static string Doc(string name, string background, string id = null) => $"<Theme{(id == null ? "" : $" id=\"{id}\"")} name=\"{name}\">" +
        $"<background id=\"{background}\"><highres>{background}.jpg</highres><lowres>{background}_lo.jpg</lowres><thumbnail>{background}_th.jpg</thumbnail></background></Theme>";

    /// <summary>
    /// Sends the document in the form field xml, with the token, to a page under
    /// Server/Services/Themes; LayoutTests.Form compresses the body when gzip is set.
    /// </summary>
    static Task<string> Post(string page, string token, string query, string doc, bool gzip = false) =>
        Web.Post($"Server/Services/Themes/{page}.aspx?{query}", LayoutTests.Form(token, "xml", doc, gzip));

    /// <summary>
    /// Searches all descendants rather than only children, so one helper finds a theme at any depth
    /// of a feed; it answers null when no element has that id, which the tests use to assert
    /// absence.
    /// </summary>
    static XElement Theme(XElement parent, string id) => parent.Descendants().FirstOrDefault(t => (string)t.Attribute("id") == id);

    /// <summary>A new published theme of a product type of its own, in categories 3 and 4; answers its id.</summary>
    static async Task<string> Published(string token, int type, string name, string background)
    {
        // AddTheme answers Result 0 with the new id and its static path; the path check ties the
        // two together as Static/Themes/{id}/.
        XElement added = XElement.Parse(await Post("AddTheme", token, $"productTypeId={type}&productSubTypeId={type}&categories=3,4&designerName=Dee", Doc(name, background), gzip: true));
        Assert.Equal("0", added.Element("Result").Value);
        string id = added.Element("Message").Element("id").Value;
        Assert.Equal($"Static/Themes/{id}/", added.Element("Message").Element("path").Value);
        // The status is set by a separate GET, and the feed tests rely on it: a theme left in
        // status W is missing from the public navigation.
        Assert.Equal("0", Web.Result(await Web.Get($"Server/Services/Themes/UpdateThemeStatus.aspx?id={id}&status=P&token={Uri.EscapeDataString(token)}")));
        return id;
    }

    [Fact]
    public async Task ThemeAddedUpdatedAndSortedReachesFeeds()
    {
        // The background id is a fresh GUID in N form, 32 hex digits, so the file names checked
        // later are unique to this run.
        string token = await Db.Token(UploadTheme), bg = Guid.NewGuid().ToString("N");
        int type = Random.Shared.Next(1000, 1000000);
        XElement added = XElement.Parse(await Post("AddTheme", token, $"productTypeId={type}&productSubTypeId={type}&categories=3&designerName=Dee", Doc("Sun", bg), gzip: true));
        string id = added.Element("Message").Element("id").Value;
        // A new theme starts in status W, so GetThemesByStatus lists it for its sub type, with the
        // designer name taken from the add query.
        Assert.Equal("Dee", (string)Theme(XElement.Parse(await Web.Get($"Server/Services/Themes/GetThemesByStatus.aspx?subTypeId={type}&status=W")), id).Attribute("designerName"));

        // The update renames the theme, gives it a new background id and adds category 4;
        // ThemeBackgrounds later still lists the first background alongside the new one.
        Assert.Equal("0", Web.Result(await Post("UpdateTheme", token, $"productTypeId={type}&productSubTypeId={type}&categories=3,4", Doc("Sunny", bg + "b", id))));
        Assert.Equal("0", Web.Result(await Web.Get($"Server/Services/Themes/UpdateThemeStatus.aspx?id={id}&status=P&token={Uri.EscapeDataString(token)}")));
        string other = await Published(token, type, "Moon", bg + "c");
        // The sort lists the second theme first, so the order other, id in category 3 can only
        // come from this call and not from the order of creation.
        var sort = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token, ["catid"] = "3", ["themes"] = other + "," + id });
        Assert.Equal("0", Web.Result(await Web.Post("Server/Services/Themes/SortThemes.aspx", sort)));

        // Theme.aspx takes the product type as ID and the theme as ThemeID; it must show the name
        // set by the update.
        Assert.Equal("Sunny", (string)Theme(XElement.Parse(await Web.Get($"Theme.aspx?ID={type}&ThemeID={id}")), id).Attribute("name"));
        XElement nav = XElement.Parse(await Web.Get($"ThemeNav.aspx?ID={type}&doIncludeBGDetails=true"));
        // Single fails the test if category 3 appears more than once in the feed.
        XElement family = nav.Descendants("navElement").Single(n => (string)n.Attribute("id") == "3");
        Assert.Equal(new[] { other, id }, family.Elements("theme").Select(t => (string)t.Attribute("id")));
        // With doIncludeBGDetails=true each theme carries background elements, where the updated
        // highres name must appear.
        Assert.Contains(Theme(family, id).Elements("background"), b => b.Element("highres").Value == bg + "b.jpg");
        Assert.NotNull(Theme(nav.Descendants("navElement").Single(n => (string)n.Attribute("id") == "4"), id));
        XElement backgrounds = XElement.Parse(await Web.Get("ThemeBackgrounds.aspx?ID=" + id));
        // Order is checked: the original background comes before the one added by the update.
        Assert.Equal(new[] { bg, bg + "b" }, backgrounds.Descendants("background").Select(b => (string)b.Attribute("id")));
    }

    [Fact]
    public async Task ThemeNavGzippedForMdsAndPublishedToS3()
    {
        string token = await Db.Token(UploadTheme);
        int type = Random.Shared.Next(1000, 1000000);
        string id = await Published(token, type, "Star", Guid.NewGuid().ToString("N"));
        // This theme has no categories and is never set to P, so it stays a draft in status W.
        XElement unsorted = XElement.Parse(await Post("AddTheme", token, $"productTypeId={type}", Doc("Draft", Guid.NewGuid().ToString("N")), gzip: true));
        string draft = unsorted.Element("Message").Element("id").Value;

        // With all=1 the feed holds every theme whatever its status; without it the draft is left
        // out, as the later request shows.
        var request = new HttpRequestMessage(HttpMethod.Get, $"Server/Services/Themes/GetThemeNav.aspx?id={type}&all=1");
        request.Headers.AcceptEncoding.ParseAdd("gzip");
        HttpResponseMessage response = await Web.Client.SendAsync(request);
        // Content-Encoding must name gzip, and the body is then read through a GZipStream before
        // it is parsed.
        Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
        using var gz = new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress);
        XElement mds = XElement.Parse(await new StreamReader(gz).ReadToEndAsync());
        // The draft has no categories and is found under navElement 1 with status W.
        Assert.Equal("W", (string)Theme(mds.Elements("navElement").Single(n => (string)n.Attribute("id") == "1"), draft).Attribute("status"));
        Assert.Null(Theme(XElement.Parse(await Web.Get($"Server/Services/Themes/GetThemeNav.aspx?id={type}")), draft));

        string publish = $"Server/Services/Themes/PublishThemes.aspx?id={type}&version=2&token=";
        // A token without the upload flag gets -1 and writes nothing, so the file is still 404 on
        // the local S3 endpoint before the allowed publish.
        Assert.Equal("-1", Web.Result(await Web.Get(publish + Uri.EscapeDataString(await Db.Token()))));
        Assert.Equal(404, (int)(await new HttpClient().GetAsync($"http://127.0.0.1:4568/vellevan-mds/metadata/ThemeNav{type}V2.xml")).StatusCode);
        Assert.Equal("0", Web.Result(await Web.Get(publish + Uri.EscapeDataString(token))));
        // The file name is built from the type and version, ThemeNav{type}V2.xml; it holds the
        // published theme but not the draft.
        XElement published = XElement.Parse(await LayoutTests.S3($"metadata/ThemeNav{type}V2.xml"));
        Assert.NotNull(Theme(published, id));
        Assert.Null(Theme(published, draft));
        // With no id, the publish call answers -1.
        Assert.Equal("-1", Web.Result(await Web.Get("Server/Services/Themes/PublishThemes.aspx?version=2&token=" + Uri.EscapeDataString(token))));
    }

    [Fact]
    public async Task ThemeAdminPagesAnswerTheirErrors()
    {
        string token = await Db.Token(UploadTheme), noFlags = await Db.Token();
        // AddTheme answers 1 for a token that does not parse, 2 for a valid token without the
        // flag, 3 for XML that does not parse and 4 for a missing document.
        Assert.Equal("1", Web.Result(await Post("AddTheme", "bad", "productTypeId=1", Doc("x", "y"))));
        Assert.Equal("2", Web.Result(await Post("AddTheme", noFlags, "productTypeId=1", Doc("x", "y"))));
        Assert.Equal("3", Web.Result(await Post("AddTheme", token, "productTypeId=1", "<Theme name=\"x\">")));
        Assert.Equal("4", Web.Result(await Post("AddTheme", token, "productTypeId=1", null)));
        // UpdateTheme answers 4 when the document has no id attribute.
        Assert.Equal("4", Web.Result(await Post("UpdateTheme", token, "productTypeId=1", Doc("x", "y"))));
        string status = "Server/Services/Themes/UpdateThemeStatus.aspx?id=nothere&status=P&token=";
        // An unknown theme id gives -1 even with an allowed token. Without a token the Message
        // calls it invalid, and a token without the flag gets an access message.
        Assert.Equal("-1", Web.Result(await Web.Get(status + Uri.EscapeDataString(token))));
        Assert.Equal("The submitted account token is invalid.", XElement.Parse(await Web.Get(status)).Element("Message").Value);
        Assert.Contains("does not have access", XElement.Parse(await Web.Get(status + Uri.EscapeDataString(noFlags))).Element("Message").Value);

        int sub = Random.Shared.Next(1000, 1000000);
        // Both rows share client type 101 but have neighbouring sub types, so only the row
        // matching subTypeId may come back.
        Db.Scalar("INSERT INTO themes (name, clienttypeid, productsubtypeid, status) VALUES ('one', 101, $1, 'W'), ('other', 101, $2, 'W')", sub, sub + 1);
        Assert.Equal(new[] { "one" }, XElement.Parse(await Web.Get($"Server/Services/Themes/GetThemesByStatus.aspx?clientTypeId=101&subTypeId={sub}&status=W"))
            .Elements().Select(t => (string)t.Attribute("name")));

        async Task<XElement> Sort(string t, string themes) => XElement.Parse(await Web.Post("Server/Services/Themes/SortThemes.aspx",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = t, ["catid"] = "3", ["themes"] = themes })));
        // A token without the flag gets a response with no Result element. An unknown theme id
        // gets a Message saying it is not in the category.
        Assert.Null((await Sort(noFlags, "a")).Element("Result"));
        Assert.Contains("not in category", (await Sort(token, Guid.NewGuid().ToString("N"))).Element("Message").Value);
    }
}
