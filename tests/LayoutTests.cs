/*
 * Exercises the layout admin pages and feeds end to end over HTTP, reading every reply as XML.
 * Layouts are posted as multipart forms built by Form. Add sends a fixed one-page layout to the
 * add page, and Mds picks a single layout out of any feed by its id attribute. Files written on
 * publishing are read back from the bucket and decompressed by S3. Titles are fresh GUIDs and
 * versions are random, so lookups in the shared database and bucket find only what the current run
 * wrote.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>MDS layouts through the admin pages, the editor's layouts feeds, sections, corners and backers.</summary>
public class LayoutTests
{
    /// <summary>
    /// Flags passed to Db.Token and combined with |, so 4 | 16 gives 20. The tests use both flags
    /// for a token that may add and publish, Metadata alone for a token the update page refuses
    /// with 2, and no flags for a token the add page refuses with 29.
    /// </summary>
    const int Metadata = 4, DownloadVersion = 16;

    /// <summary>
    /// The token field is always sent, but the file part only when text is not null, so tests can
    /// post a form with no file. With gzip set, the bytes are compressed and Content-Encoding is
    /// put on the whole multipart body, not on the file part.
    /// </summary>
    internal static MultipartFormDataContent Form(string token, string fileField, string text, bool gzip = false)
    {
        var form = new MultipartFormDataContent { { new StringContent(token), "token" } };
        if (text != null) form.Add(new ByteArrayContent(gzip ? Gzip(text) : Encoding.UTF8.GetBytes(text)), fileField, "file.xml");
        if (gzip) form.Headers.ContentEncoding.Add("gzip");
        return form;
    }

    /// <summary>
    /// The GZipStream must be disposed before ToArray so its last block and trailer reach the
    /// MemoryStream; reading earlier would give a truncated archive.
    /// </summary>
    static byte[] Gzip(string text)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    /// <summary>An object of the MDS bucket, gunzipped.</summary>
    internal static async Task<string> S3(string key)
    {
        // Objects in the bucket are expected to be gzipped, so this fails on any object stored
        // uncompressed.
        using var gz = new GZipStream(await new HttpClient().GetStreamAsync("http://127.0.0.1:4568/vellevan-mds/" + key), CompressionMode.Decompress);
        return await new StreamReader(gz).ReadToEndAsync();
    }

    /// <summary>
    /// Type 1, client type 101 and the author are fixed, and the caller's query adds name and
    /// category fields. The name is put into the XML unescaped, which the error test relies on to
    /// send a broken document.
    /// </summary>
    static async Task<XElement> Add(string token, string query, string name) => XElement.Parse(await Web.Post(
        "Server/Services/MDSAddTypeLayout.aspx?type=1&clientTypeId=101&authorId=ann&" + query,
        Form(token, "layout", $"<TypeLayout applyTo=\"P\" title=\"{name}\"><GraphicItems><GraphicItem pageIndex=\"1\"/></GraphicItems></TypeLayout>", gzip: true)));

    /// <summary>
    /// This returns null when no child has the id, so callers that use the result go on to fail
    /// with a NullReferenceException rather than an assertion message. If the id appears twice,
    /// SingleOrDefault throws.
    /// </summary>
    static XElement Mds(XElement layouts, string id) => layouts.Elements().SingleOrDefault(l => (string)l.Attribute("id") == id);

    [Fact]
    public async Task LayoutAddedUpdatedAndPublishedReachesFeedsAndS3()
    {
        string token = await Db.Token(Metadata | DownloadVersion), title = Guid.NewGuid().ToString("N");
        // newSubcategory creates a subcategory. The stored layout's subcategory attribute then
        // supplies the id used by the update and the subcategory feed.
        XElement added = await Add(token, "name=First&category=1&newSubcategory=Sub" + title, title);
        Assert.Equal("0", added.Element("Result").Value);
        // On success, Result is 0 and Message holds the new layout's id.
        string id = added.Element("Message").Value;
        XElement stored = Mds(XElement.Parse(await Web.Get("MDSTypeLayouts.aspx?type=1&all=1")), id);
        // A newly added layout starts in status W, and that is the status the by-status feed is
        // then queried with.
        Assert.Equal("W", (string)stored.Attribute("status"));
        string sub = (string)stored.Attribute("subcategory");
        Assert.Contains(XElement.Parse(await Web.Get("Server/Services/Layouts/GetLayoutsByStatus.aspx?clientTypeId=101&status=W")).Elements(),
            l => (string)l.Attribute("title") == title);

        // The second version has two pages, so the feeds can tell it from the first by counting
        // GraphicItem elements: 2 rather than 1. It is posted uncompressed to cover the plain
        // body.
        string layout = $"<TypeLayout applyTo=\"P\" title=\"{title}\"><GraphicItems><GraphicItem pageIndex=\"1\"/><GraphicItem pageIndex=\"2\"/></GraphicItems></TypeLayout>";
        Assert.Equal("0", Web.Result(await Web.Post($"Server/Services/Layouts/MDSLayout.aspx?id={id}&type=1&clientTypeId=101&authorId=ann&name=Second&subcategory={sub}",
            Form(token, "layout", layout))));
        // The random version makes the published file names Layouts1V{version} new on each run.
        // The range is 1000 to 999999.
        int version = Random.Shared.Next(1000, 1000000);
        // Status P publishes, and version names the files written under metadata.
        Assert.Equal("0", Web.Result(await Web.Get($"Server/Services/Layouts/UpdateMDSLayoutStatus.aspx?token={Uri.EscapeDataString(token)}&id={id}&type=1&clientTypeId=101&status=P&version={version}")));

        // The subcategory feed, the single-layout feed and the whole-type feed must all show the
        // updated name and both pages.
        foreach (string feed in new[] { $"Layout.aspx?TYPE=101&ID={sub}&lang=en", $"MDSLayout.aspx?TYPE=1&ID={id}", "MDSTypeLayouts.aspx?type=1" })
        {
            XElement shown = Mds(XElement.Parse(await Web.Get(feed)), id);
            Assert.Equal("Second", (string)shown.Attribute("name"));
            Assert.Equal(2, shown.Descendants("GraphicItem").Count());
        }
        Assert.NotNull(Mds(XElement.Parse(await S3($"metadata/Layouts1V{version}.xml")), id));
        Assert.Contains(id, await S3($"metadata/Layouts1V{version}.json"));
    }

    [Fact]
    public async Task PublishLayoutsWritesTypeFileOrNeedsVersion()
    {
        // Publishing one type with a version writes an XML file whose root carries the type and a
        // JSON file keyed by Layouts. The same call without a version answers -1.
        int version = Random.Shared.Next(1000, 1000000);
        Assert.Equal("0", Web.Result(await Web.Get($"Server/Services/Layouts/PublishLayouts.aspx?type=2&version={version}")));
        Assert.Equal("2", (string)XElement.Parse(await S3($"metadata/Layouts2V{version}.xml")).Attribute("type"));
        Assert.StartsWith("{\"Layouts\":", await S3($"metadata/Layouts2V{version}.json"));
        Assert.Equal("-1", Web.Result(await Web.Get("Server/Services/Layouts/PublishLayouts.aspx?type=2")));
    }

    [Fact]
    public async Task LayoutAdminPagesAnswerTheirErrors()
    {
        string good = await Db.Token(Metadata | DownloadVersion), noFlags = await Db.Token();
        // A bad token and a flagless token are refused before the layout is read, with 6 and 29.
        Assert.Equal("6", (await Add("bad", "", "x")).Element("Result").Value);
        Assert.Equal("29", (await Add(noFlags, "", "x")).Element("Result").Value);
        Assert.Equal("-1", Web.Result(await Web.Post("Server/Services/MDSAddTypeLayout.aspx?type=1&clientTypeId=101", Form(good, "layout", null))));
        // The quote closes the title attribute and leaves unparsable XML, which the add page
        // answers with -1, the same as a missing file part.
        Assert.Equal("-1", (await Add(good, "", "x\"><broken")).Element("Result").Value);

        // The update page numbers its refusals differently from the add page: 1 for a bad token, 2
        // for a Metadata-only token, and 4 for an unknown id or a missing file.
        string update = "Server/Services/Layouts/MDSLayout.aspx?type=1&clientTypeId=101&authorId=ann&id=";
        Assert.Equal("1", Web.Result(await Web.Post(update + "abc", Form("bad", "layout", "<TypeLayout/>"))));
        Assert.Equal("2", Web.Result(await Web.Post(update + "abc", Form(await Db.Token(Metadata), "layout", "<TypeLayout/>"))));
        Assert.Equal("4", Web.Result(await Web.Post(update + Guid.NewGuid().ToString("N"), Form(good, "layout", "<TypeLayout/>"))));
        Assert.Equal("4", Web.Result(await Web.Post(update + "abc", Form(good, "layout", null))));
        Assert.Equal("4", Web.Result(await Web.Get($"Server/Services/Layouts/UpdateMDSLayoutStatus.aspx?token={Uri.EscapeDataString(good)}&type=1&clientTypeId=101&status=P")));
        // Publishing a real layout without a version is refused with 4. The check that follows
        // shows a refused publish leaves the status at W.
        string id = (await Add(good, "name=Kept", "k")).Element("Message").Value;
        Assert.Equal("4", Web.Result(await Web.Get($"Server/Services/Layouts/UpdateMDSLayoutStatus.aspx?token={Uri.EscapeDataString(good)}&id={id}&type=1&clientTypeId=101&status=P")));
        Assert.Equal("W", (string)Mds(XElement.Parse(await Web.Get("MDSTypeLayouts.aspx?type=1&all=1")), id).Attribute("status"));
    }

    [Fact]
    public async Task DashboardsCountLayoutsAndThemesByStatus()
    {
        string token = await Db.Token(Metadata | DownloadVersion);
        string id = (await Add(token, "name=Review", "r")).Element("Message").Value;
        // Moving the layout to R puts it among the approver's review counts.
        Assert.Equal("0", Web.Result(await Web.Get($"Server/Services/Layouts/UpdateMDSLayoutStatus.aspx?token={Uri.EscapeDataString(token)}&id={id}&type=1&clientTypeId=101&status=R")));
        // Theme rows are inserted directly, one in R and one in W, so both theme counts have a row
        // for client type 101.
        Db.Scalar("INSERT INTO themes (name, clienttypeid, status) VALUES ('review', 101, 'R'), ('wip', 101, 'W')");
        // Finds the single Count element for client type 101 and the given status and throws if
        // there is none. Callers check for at least 1 because rows from other tests in the shared
        // database also add to the counts.
        int Count(XElement counts, string status) => (int)counts.Elements("Count").Single(c => (string)c.Attribute("clientTypeId") == "101" && (string)c.Attribute("status") == status).Attribute("count");

        XElement dashboard = XElement.Parse(await Web.Get("Server/Services/MDSApproverDashboard.aspx"));
        Assert.True(Count(dashboard.Element("LayoutReviewCounts"), "R") >= 1);
        Assert.True(Count(dashboard.Element("ThemeReviewCounts"), "R") >= 1);
        XElement wip = XElement.Parse(await Web.Get("Server/Services/MDSWorkInProgress.aspx"));
        Assert.True(Count(wip.Element("LayoutWorkInProgress"), "W") >= 1);
        Assert.True(Count(wip.Element("ThemeWorkInProgress"), "W") >= 1);
    }

    [Fact]
    public async Task ConversionMakesSubmittedLayoutsMdsLayouts()
    {
        // An old-style layout with one well is inserted straight into the database; the conversion
        // page is what turns it into an MDS layout.
        string id = (string)Db.Scalar("INSERT INTO layouts (clienttypeid, applyto) VALUES (101, 'P') RETURNING layoutpk");
        Db.Scalar("INSERT INTO layoutwells VALUES ($1, 1, 0, 1, 0.1, 0.2, 0, 0.5, 0.5, NULL)", id);
        Assert.Contains(XElement.Parse(await Web.Get("Layout.aspx?TYPE=101&lang=" + id)).Elements(), l => (string)l.Attribute("id") == id);
        // With lang, the conversion answers Success. The row then appears among type 1 MDS layouts
        // in W, with whiteBorder 1 on its graphic item. Without lang, the page answers an empty
        // body.
        Assert.Equal("<Result>Success</Result>", await Web.Get("Server/Services/LayoutConversion.aspx?lang=en"));
        XElement converted = Mds(XElement.Parse(await Web.Get("MDSTypeLayouts.aspx?type=1&all=1")), id);
        Assert.Equal("W", (string)converted.Attribute("status"));
        Assert.Equal("1", (string)converted.Element("GraphicItems").Element("GraphicItem").Attribute("whiteBorder"));
        Assert.Equal("", await Web.Get("Server/Services/LayoutConversion.aspx"));
    }

    [Fact]
    public async Task SectionsCornersAndBackersComeFromDatabase()
    {
        XElement sections = XElement.Parse(await Web.Get("Section.aspx?lang=fr"));
        // The French list names at least this section, and ID=2 narrows the English list to
        // exactly one.
        Assert.Contains(sections.Elements("Section"), s => (string)s.Attribute("name") == "Finissants");
        Assert.Equal("Sports", (string)Assert.Single(XElement.Parse(await Web.Get("Section.aspx?ID=2&lang=en")).Elements("Section")).Attribute("name"));
        Assert.Contains(XElement.Parse(await Web.Get("Corner.aspx")).Elements("Corner"), c => (string)c.Attribute("name") == "Gold");

        string name = "Backer " + Guid.NewGuid();
        // The first call happens before the theme row exists. The second passes
        // doForceRefresh=true so the list is rebuilt with the backer inserted in between.
        await Web.Get("Backer.aspx");
        Db.Scalar("INSERT INTO themes (name, clienttypeid, isbacker) VALUES ($1, 102, true)", name);
        Assert.Contains(XElement.Parse(await Web.Get("Backer.aspx?doForceRefresh=true")).Elements("Backer"), b => (string)b.Attribute("name") == name);
    }
}
