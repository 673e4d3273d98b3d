/*
 * Checks uploads of page and project thumbnails, the design tool's server resources, and the
 * yearbook ad pages. It reuses the account, project, fixture and storage helpers of ImageTests
 * through a static import. Each test builds one valid call, follows its effects into the page
 * answer, the stored files, the project cache service, the database or the mail catcher, and then
 * repeats the call with one input wrong or missing to pin the result code.
 */
using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;
using static VellevanX.Tests.ImageTests;

namespace VellevanX.Tests;

/// <summary>Page and project thumbnails, the design tool's server resources, the yearbook ads.</summary>
public class ImageResourceTests
{
    /// <summary>
    /// The file is sent under the field name fileChunk; a null file leaves that part out so tests
    /// can check the missing-file code. Fields are added in the order given.
    /// </summary>
    static MultipartFormDataContent Form(string file, params (string name, string value)[] fields)
    {
        var form = new MultipartFormDataContent();
        if (file != null) form.Add(new ByteArrayContent(Fixture(file)), "fileChunk", file);
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return form;
    }

    [Fact]
    public async Task UploadImageThumbnailStoresPageThumbAndTellsProjectCache()
    {
        User user = await NewUser();
        var project = NewProject(user);
        string id = Guid.NewGuid().ToString();
        XElement image = XElement.Parse(await Web.Post("UploadImageThumbnail.aspx", Form("srgb.jpg", ("token", user.Token), ("clientID", id), ("projectID", project.pk.ToString()))))
            .Element("Image");
        Assert.Equal(id, image.Attribute("id").Value);
        string url = image.Attribute("url").Value;
        Assert.Equal(Fixture("srgb.jpg"), await new HttpClient().GetByteArrayAsync(url));
        using JsonDocument cached = JsonDocument.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:9121/projects/{project.pk}"));
        Assert.Equal(url, cached.RootElement.GetProperty("pageThumbs").GetProperty(id).GetString());
        long others = NewProject(await NewUser()).pk;
        // A project of another account gives code 3, while a missing file gives 14.
        Assert.Equal("3", Web.Result(await Web.Post("UploadImageThumbnail.aspx", Form("srgb.jpg", ("token", user.Token), ("clientID", id), ("projectID", others.ToString())))));
        Assert.Equal("14", Web.Result(await Web.Post("UploadImageThumbnail.aspx", Form(null, ("token", user.Token), ("clientID", id), ("projectID", project.pk.ToString())))));
        Assert.Equal("10", Web.Result(await Web.Post("UploadImageThumbnail.aspx", Form("srgb.jpg", ("token", "bad"), ("clientID", id)))));
        // A temporary account id equal to a registered account's id is refused with code 10, while
        // the fresh random id on the next call is accepted.
        Assert.Equal("10", Web.Result(await Web.Post("UploadImageThumbnail.aspx", Form("srgb.jpg", ("clientID", id), ("tempAccountID", user.ID.ToString())))));
        Assert.Equal("0", Web.Result(await Web.Post("UploadImageThumbnail.aspx", Form("srgb.jpg", ("clientID", id), ("tempAccountID", Guid.NewGuid().ToString())))));
    }

    [Fact]
    public async Task ProjectThumbnailGoesToPublicImagesBucket()
    {
        User user = await NewUser();
        var project = NewProject(user);
        // Every upload through this helper carries the token and installation and a new clientID;
        // only the sc flag and the project change between calls.
        MultipartFormDataContent Thumb(string sc, string projectID = null) => Form("srgb.jpg", ("token", user.Token), ("clientID", Guid.NewGuid().ToString()),
            ("projectID", projectID ?? project.pk.ToString()), ("installationID", Db.Installation), ("sc", sc));
        Assert.Equal("0", Web.Result(await Web.Post("Server/UserProjectThumbnailUpload.aspx", Thumb("false"))));
        Assert.Equal("0", Web.Result(await Web.Post("Server/UserProjectThumbnailUpload.aspx", Thumb("true"))));
        // The upload with sc "false" must make a row with issc false, stored under a key that
        // starts with the bucket, then the account and project ids in "N" form.
        string path = (string)Db.Scalar("SELECT path FROM userprojectthumbnails WHERE userprojectpk = $1 AND NOT issc", project.pk);
        Assert.StartsWith($"vellevan-public-images/projects/{user.ID:N}/{project.id:N}/", path);
        Assert.Equal(Fixture("srgb.jpg"), await S3(path));
        Assert.Contains("/sc_", (string)Db.Scalar("SELECT path FROM userprojectthumbnails WHERE userprojectpk = $1 AND issc", project.pk));
        long others = NewProject(await NewUser()).pk;
        // A project of another account gives code 5, whether the caller uses a token or a made-up
        // temporary account; the count below confirms nothing was stored for it.
        Assert.Equal("5", Web.Result(await Web.Post("Server/UserProjectThumbnailUpload.aspx", Thumb("false", others.ToString()))));
        Assert.Equal("5", Web.Result(await Web.Post("Server/UserProjectThumbnailUpload.aspx", Form("srgb.jpg", ("tempAccountID", Guid.NewGuid().ToString()),
            ("clientID", Guid.NewGuid().ToString()), ("projectID", others.ToString()), ("installationID", Db.Installation)))));
        Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM userprojectthumbnails WHERE userprojectpk = $1", others));
        // Leaving out projectID and installationID gives code 8.
        Assert.Equal("8", Web.Result(await Web.Post("Server/UserProjectThumbnailUpload.aspx", Form("srgb.jpg", ("token", user.Token), ("clientID", Guid.NewGuid().ToString())))));
    }

    [Fact]
    public async Task MDSUploadStoresBackgroundThumbnailAndSticker()
    {
        User user = await NewUser();
        string id = Guid.NewGuid().ToString();
        // The call-specific fields come first, then the token, the shared clientID, fileType 0 and
        // name "Sunset", so every resource of this test uses one client id.
        Task<string> Resource(string file, params (string, string)[] fields) => Web.Post("MDSUploadServerResource.aspx",
            Form(file, fields.Concat(new[] { ("token", user.Token), ("clientID", id), ("fileType", "0"), ("name", "Sunset") }).ToArray()));
        XElement background = XElement.Parse(await Resource("srgb.jpg", ("assetType", "0"), ("productType", "1,2"), ("categories", "sky"))).Element("Background");
        // The answer reports the id as the clientID with its hyphens removed, the form the
        // database uses for clientid.
        Assert.Equal(("Sunset", id.Replace("-", "")), (background.Attribute("name").Value, background.Attribute("id").Value));
        Assert.Equal(Fixture("srgb.jpg"), await new HttpClient().GetByteArrayAsync(background.Attribute("highres").Value));
        // The thumbnail link must serve a generated JPEG of 40 by 30 pixels, checked by reading
        // its frame header with JpegSize.
        Assert.Equal((40, 30), JpegSize(await new HttpClient().GetByteArrayAsync(background.Attribute("thumbnail").Value)));
        // The background is stored as two serverresources rows that carry the category.
        Assert.Equal(2L, Db.Scalar("SELECT COUNT(*) FROM serverresources WHERE clientid = $1 AND assettype = 0 AND categories = 'sky'", id.Replace("-", "")));
        XElement thumbnail = XElement.Parse(await Resource("srgb.jpg", ("assetType", "1"), ("productType", "5"))).Element("Thumbnail");
        Assert.Equal("5", thumbnail.Attribute("productTypes").Value);
        // Asset type 2 takes a PNG and needs no productType, unlike the background and thumbnail
        // types.
        Assert.Equal("0", Web.Result(await Resource("drawing.png", ("assetType", "2"))));
        Assert.Equal("22", Web.Result(await Resource("srgb.jpg", ("assetType", "2"), ("fileHash", "ABC"))));
        // An unknown asset type and a background without productType both give code 9.
        Assert.Equal("9", Web.Result(await Resource("srgb.jpg", ("assetType", "7"), ("productType", "1"))));
        Assert.Equal("9", Web.Result(await Resource("srgb.jpg", ("assetType", "0"))));
        Assert.Equal("10", Web.Result(await Web.Post("MDSUploadServerResource.aspx", Form("srgb.jpg", ("token", "bad"), ("clientID", id), ("fileType", "0"), ("name", "x"), ("assetType", "2")))));
    }

    [Fact]
    public async Task DenyAdMailsReasonToParent()
    {
        // Db.Token with no arguments supplies a token for this page; it is URL-encoded because
        // tokens may hold characters not allowed in a query.
        string token = WebUtility.UrlEncode(await Db.Token());
        // A random key of at least a million keeps this row away from other rows, and it is put
        // into the parent address and the reason so the mail can be found alone among all caught
        // mails.
        long adProject = Random.Shared.NextInt64(1_000_000, long.MaxValue);
        string parent = $"parent{adProject}@example.com", reason = "Photo too blurry " + adProject;
        Db.Scalar("INSERT INTO projectads (projectpk, yearbookprojectpk, parentemail, parentname) VALUES ($1, 1, $2, 'Pat')", adProject, parent);
        Assert.Equal("0", Web.Result(await Web.Get($"DenyAd.aspx?token={token}&projectPK={adProject}&r={WebUtility.UrlEncode(reason)}")));
        // Denying sets the ad's status to D, read back as text.
        Assert.Equal("D", Db.Scalar("SELECT status::text FROM projectads WHERE projectpk = $1", adProject));
        using JsonDocument mails = JsonDocument.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email"));
        JsonElement mail = mails.RootElement.EnumerateArray().Single(m => m.GetProperty("to")[0].GetProperty("address").GetString() == parent);
        Assert.Contains(reason, mail.GetProperty("text").GetString());
        // Denying an ad that is already denied gives 34; a missing reason and a bad token both
        // give 3.
        Assert.Equal("34", Web.Result(await Web.Get($"DenyAd.aspx?token={token}&projectPK={adProject}&r=again")));
        Assert.Equal("3", Web.Result(await Web.Get($"DenyAd.aspx?token={token}&projectPK={adProject}")));
        Assert.Equal("3", Web.Result(await Web.Get($"DenyAd.aspx?token=bad&projectPK={adProject}&r=x")));
    }

    [Fact]
    public async Task ExportProjectAdsExportsSubmittedAdsOfOwnProject()
    {
        User user = await NewUser();
        var project = NewProject(user);
        // Two submitted ads and one denied ad are attached to the new yearbook project.
        foreach (string status in new[] { "S", "S", "D" })
            Db.Scalar("INSERT INTO projectads (projectpk, yearbookprojectpk, parentemail, status) VALUES (1, $1, 'p@example.com', $2)", project.pk, status);
        string token = WebUtility.UrlEncode(user.Token);
        Assert.Equal("0", Web.Result(await Web.Get($"Server/ExportProjectAds.aspx?token={token}&projectPK={project.pk}")));
        // Export turns every submitted ad into E and leaves the denied one alone; ordering by
        // projectadpk keeps the string in insert order.
        Assert.Equal("E,E,D", Db.Scalar("SELECT string_agg(status::text, ',' ORDER BY projectadpk) FROM projectads WHERE yearbookprojectpk = $1", project.pk));
        // Exporting a project of another account gives 19, and a bad token gives 7.
        Assert.Equal("19", Web.Result(await Web.Get($"Server/ExportProjectAds.aspx?token={token}&projectPK={NewProject(await NewUser()).pk}")));
        Assert.Equal("7", Web.Result(await Web.Get($"Server/ExportProjectAds.aspx?token=bad&projectPK={project.pk}")));
    }
}
