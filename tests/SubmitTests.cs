/*
 * Tests layout and design submission from the editor. SubmitLayout posts Page, a page with two
 * graphic items and a caption, and returns the new layout's key. Designer makes an account holding
 * two images, and Project builds a design that uses them, a layout key and a server image.
 * SubmitDesign posts that design. The tests then check what was stored in the themes tables and in
 * the Layout, Backer and ThemeGroups feeds. A design needs a layout first, so each design test
 * submits one before calling SubmitDesign.
 */
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>Layouts and designs submitted from the editor.</summary>
public class SubmitTests
{
    /// <summary>
    /// Account flag bits that can be combined with |. They are passed to Db.Token and
    /// Db.NewAccount.
    /// </summary>
    const int AllowAltBackgrounds = 1, AddLayout = 2;

    /// <summary>
    /// Page's first item has a Border filter and a circle mask. Its second has a DropShadow filter
    /// and a mask given as the literal string "null".
    /// </summary>
    const string Page = "<page><pageType>P</pageType><graphicItems>" +
        "<graphicItem><positionX>0.1</positionX><positionY>0.2</positionY><width>0.5</width><height>0.4</height><rotation>0</rotation>" +
        "<filters><filter><name>Border</name></filter></filters><maskShape>circle</maskShape></graphicItem>" +
        "<graphicItem><positionX>0.6</positionX><positionY>0.2</positionY><width>0.3</width><height>0.4</height><rotation>5</rotation>" +
        "<filters><filter><name>DropShadow</name></filter></filters><maskShape>null</maskShape></graphicItem>" +
        "<caption><positionX>0.1</positionX><positionY>0.8</positionY><width>0.8</width><height>0.1</height><fontFamily>Arial</fontFamily>" +
        "<fontSize>14</fontSize><fontColor>0</fontColor><fontAlignment>center</fontAlignment><isBold>true</isBold><text>Hello</text></caption>" +
        "</graphicItems></page>";

    /// <summary>
    /// Adds the fields as plain parts, then the XML as UTF-8 bytes in a part named file. A null
    /// file leaves that part out.
    /// </summary>
    static MultipartFormDataContent Form(string file, params (string name, string value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        if (file != null) form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(file)), "file", "file.xml");
        return form;
    }

    /// <summary>
    /// Answers null when the response has no LayoutPK.
    /// </summary>
    static async Task<string> SubmitLayout(string token, string categories) => XElement.Parse(await Web.Post(
        $"SubmitLayout.aspx?clientTypeID=101&layoutCategories={categories}", Form(Page, ("token", token)))).Element("LayoutPK")?.Value;

    [Fact]
    public async Task SubmittedLayoutIsStoredAndShownInLayoutsFeed()
    {
        string token = await Db.Token(AddLayout);
        // A new category, so the feed lookup by category finds this test's layout.
        int category = (int)Db.Scalar("INSERT INTO layoutcategories (clienttypeid) VALUES (101) RETURNING layoutcategorypk");
        string id = await SubmitLayout(token, "1," + category);
        XElement layout = XElement.Parse(await Web.Get($"Layout.aspx?TYPE=101&ID={category}&lang=en")).Elements().Single(l => (string)l.Attribute("id") == id);
        // The layout keeps the category list as it was submitted.
        Assert.Equal("1," + category, (string)layout.Attribute("categories"));
        XElement[] wells = layout.Element("GraphicItems").Elements().ToArray();
        // Border becomes whiteBorder 1 and DropShadow becomes shadow 1, in the items' order.
        Assert.Equal(new[] { "1", "0" }, wells.Select(w => (string)w.Attribute("whiteBorder")));
        Assert.Equal(new[] { "0", "1" }, wells.Select(w => (string)w.Attribute("shadow")));
        // The "null" mask string leaves no maskShape attribute.
        Assert.Equal(new[] { "circle", null }, wells.Select(w => (string)w.Attribute("maskShape")));
        XElement caption = layout.Element("CaptionItems").Element("CaptionItem");
        // The caption is on page 0, its "center" alignment becomes Center, and isBold becomes
        // Bold.
        Assert.Equal(("0", "Center", "Bold"), ((string)caption.Attribute("pageIndex"), (string)caption.Attribute("captionJustification"), (string)caption.Attribute("captionFontStyle")));
    }

    [Fact]
    public async Task SubmitLayoutNeedsFlagAndFile()
    {
        // A token holding only AllowAltBackgrounds lacks AddLayout and is refused with 29.
        Assert.Equal("29", Web.Result(await Web.Post("SubmitLayout.aspx?clientTypeID=101&layoutCategories=1", Form(Page, ("token", await Db.Token(AllowAltBackgrounds))))));
        // With the flag but no file, the answer is 8.
        Assert.Equal("8", Web.Result(await Web.Post("SubmitLayout.aspx?clientTypeID=101", Form(null, ("token", await Db.Token(AddLayout))))));
        // Leaving out layoutCategories is accepted.
        Assert.Equal("0", Web.Result(await Web.Post("SubmitLayout.aspx?clientTypeID=101", Form(Page, ("token", await Db.Token(AddLayout))))));
    }

    /// <summary>An account holding a preview image and a background image; answers its email, token and the images' client ids.</summary>
    static async Task<(string email, string token, string preview, string background)> Designer()
    {
        // The account gets both flags. Each image ID is 20 hex characters.
        string email = Db.NewAccount("pw", AllowAltBackgrounds | AddLayout), preview = Guid.NewGuid().ToString("N")[..20], background = Guid.NewGuid().ToString("N")[..20];
        // One insert adds both images, pairing each ID with its file path through unnest. It also
        // links each image to the account, using the account ID without dashes.
        Db.Scalar("WITH i AS (INSERT INTO images (clientid, accountid, filepath) SELECT unnest(ARRAY[$1, $2]), accountid, 'vellevan-userimages/images/' || unnest(ARRAY[$1, $2]) || '.jpg' " +
            "FROM accounts WHERE email = $3 RETURNING pk, accountid) INSERT INTO accountimages (accountid, imagepk) SELECT replace(accountid::text, '-', ''), pk FROM i",
            preview, background, email);
        return (email, await Db.Login(email), preview, background);
    }

    /// <summary>
    /// Builds one photo page and three cover pages, each using the layout. The server image's
    /// originalURL ends with its ID.
    /// </summary>
    static string Project(string name, string layout, string preview, string background, string server, string caption = "<caption><text>Hi</text><fontSize>12</fontSize></caption>") =>
        $"<Project><name>{name}</name><id>{Guid.NewGuid()}</id><defaultFontFamily>Arial</defaultFontFamily><defaultFontSize>12.5</defaultFontSize>" +
        "<defaultFontColor>255</defaultFontColor><defaultFontIsBold>true</defaultFontIsBold><defaultFontIsItalic>true</defaultFontIsItalic><pages>" +
        $"<page><id>p1</id><pageType>P</pageType><currentLayout>{layout}</currentLayout><background><graphicItem><imageID>{background}</imageID></graphicItem></background>" +
        $"<graphicItems><graphicItem><imageID>{server}</imageID><filters><filter><name>Border</name><value>255|2.5</value></filter></filters></graphicItem>{caption}</graphicItems></page>" +
        string.Concat(new[] { "back", "spine", "front" }.Select(c => $"<page><id>{c}</id><pageType>C</pageType><currentLayout>{layout}</currentLayout></page>")) +
        "</pages><coverElements><customCoverBack><pageID>back</pageID></customCoverBack><customCoverSpine><pageID>spine</pageID></customCoverSpine>" +
        "<customCoverFront><pageID>front</pageID></customCoverFront></coverElements><images>" +
        $"<image><id>{preview}</id><width>456</width><height>360</height><filename>preview.jpg</filename><originalURL>file:///c/preview.jpg</originalURL></image>" +
        $"<image><id>{background}</id><width>1500</width><height>1200</height><filename>sea.jpg</filename><originalURL>file:///c/sea.jpg</originalURL></image>" +
        $"<image><id>{server}</id><width>90</width><height>90</height><filename>star.png</filename><originalURL>http://images.example/download/files/{server}</originalURL></image>" +
        "</images></Project>";

    static async Task<XElement> SubmitDesign(string token, string email, string project, string clientTypeID = "101") => XElement.Parse(await Web.Post("SubmitDesign.aspx",
        Form(project, ("token", token), ("isFixed", "true"), ("clientTypeID", clientTypeID), ("emailAddress", email), ("designCategory", "3"))));

    /// <summary>
    /// Adds a server image row and returns its generated guid.
    /// </summary>
    static string ServerImage() => (string)Db.Scalar("INSERT INTO vellevanimages (imagetype, highresfile, lowresfile, thumbnailfile) VALUES ('_512_', 'star.png', 'star_lo.png', 'star_th.png') RETURNING imageguid");

    [Fact]
    public async Task SubmittedBookDesignIsStoredWithItsBackgroundGroup()
    {
        var (email, token, preview, background) = await Designer();
        string layout = await SubmitLayout(token, "1"), server = ServerImage(), name = "Sea " + Guid.NewGuid();
        XElement answer = await SubmitDesign(token, email, Project(name, layout, preview, background, server));
        Assert.Equal("0", answer.Element("Result").Value);
        string theme = answer.Element("Message").Value;

        // The theme's font style comes from the bold and italic defaults. Its thumbnail file is
        // named after the preview image's ID.
        Assert.Equal("Bold Italic", Db.Scalar("SELECT fontstyle FROM themes WHERE themepk = $1 AND name = $2 AND highresthumbnail LIKE '%/' || $3 || '.jpg'", theme, name, preview));
        // Four theme pages are stored: the photo page plus the three cover pages.
        Assert.Equal(4L, Db.Scalar("SELECT count(*) FROM themepages WHERE themepk = $1", theme));
        // The Border value "255|2.5" is split into a colour of 255 and a thickness of 2.5.
        Assert.Equal("255 2.5", Db.Scalar("SELECT bordercolor || ' ' || borderthickness FROM themewells WHERE themepk = $1 AND embellishmentguid = $2", theme, server));
        Assert.Equal("Hi", Db.Scalar("SELECT captiontext FROM themecaptions WHERE themepk = $1", theme));
        // The background image becomes a backgrounds row, found by its thumbnail file t_<id>.jpg.
        string bg = (string)Db.Scalar("SELECT b.backgroundpk FROM themebackgrounds tb JOIN backgrounds b USING (backgroundpk) WHERE tb.themepk = $1 AND b.thumbnailfile LIKE '%/t_' || $2 || '.jpg'", theme, background);
        // The theme-groups service lists the theme's one background as a single group.
        Assert.Equal($"[[\"{bg}\"]]", await new HttpClient().GetStringAsync("http://127.0.0.1:9102/PrivateServices/ThemeGroups?theme=" + Uri.EscapeDataString(name)));
    }

    [Fact]
    public async Task CardBackerDesignReachesBackersFeed()
    {
        var (email, token, preview, background) = await Designer();
        string layout = await SubmitLayout(token, "1"), name = "Back " + Guid.NewGuid();
        // Client type 102 together with the " - backer" name suffix makes a backer design.
        XElement answer = await SubmitDesign(token, email, Project(name + " - backer", layout, preview, background, ServerImage()), "102");
        Assert.Equal("0", answer.Element("Result").Value);
        // All of the backer's pages are stored with page type B.
        Assert.Equal("B", Db.Scalar("SELECT string_agg(DISTINCT pagetype, '') FROM themepages WHERE themepk = $1", answer.Element("Message").Value));
        // The backer feed, with its refresh forced, lists the design under its name without the
        // suffix.
        Assert.Contains(XElement.Parse(await Web.Get("Backer.aspx?doForceRefresh=true")).Elements(), b => (string)b.Attribute("name") == name);
    }

    [Fact]
    public async Task SubmitDesignAnswersItsErrors()
    {
        var (email, token, preview, background) = await Designer();
        string layout = await SubmitLayout(token, "1"), project = Project("E", layout, preview, background, ServerImage());
        // An unknown client type gives 25.
        Assert.Equal("25", (await SubmitDesign(token, email, project, "999")).Element("Result").Value);
        // A token without AllowAltBackgrounds gives 29.
        Assert.Equal("29", (await SubmitDesign(await Db.Token(AddLayout), email, project)).Element("Result").Value);
        // An email that does not belong to the token's account gives 9.
        Assert.Equal("9", (await SubmitDesign(token, "other@example.com", project)).Element("Result").Value);
        // A server image ID that does not exist gives 11.
        Assert.Equal("11", (await SubmitDesign(token, email, Project("E", layout, preview, background, Guid.NewGuid().ToString("N")))).Element("Result").Value);
        string twoCaptions = "<caption><text>A</text></caption><caption><text>B</text></caption>";
        // Two captions on one page give 36.
        Assert.Equal("36", (await SubmitDesign(token, email, Project("E", layout, preview, background, ServerImage(), twoCaptions))).Element("Result").Value);
    }
}
