/*
 * Checks the editor's image pages: upload with conversion and stored copies, hash and token
 * checks, shared and anonymous owners, changesets sent to the project cache, image checks, lists,
 * views, lookups and repair. Static helpers make an account with a login token, a project whose
 * version XML names given images, and the editor's multipart upload. Other helpers read back the
 * stored files per image type from the database and fetch them from S3 storage. JpegSize reads
 * pixel sizes without an image library, so tests can assert on rotation, conversion and thumbnail
 * sizes. The helpers are public and static so ImageResourceTests can reuse them.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>The editor's images: upload as the editor posts them, check, list, view, repair.</summary>
public class ImageTests
{
    /// <summary>An account that logged in: its email, id and token.</summary>
    public record User(string Email, Guid ID, string Token);

    /// <summary>
    /// The account is made with password "pw"; its id is read back by email and the token comes
    /// from logging in with that same email.
    /// </summary>
    public static async Task<User> NewUser()
    {
        string email = Db.NewAccount("pw");
        return new User(email, (Guid)Db.Scalar("SELECT accountid FROM accounts WHERE email = $1", email), await Db.Login(email));
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so fixtures load from the
    /// images folder beside the test sources, whatever the working directory is.
    /// </summary>
    public static byte[] Fixture(string name, [CallerFilePath] string source = "") => File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(source), "images", name));

    /// <summary>
    /// The MD5 is written as uppercase hex; tests send it in other forms to check how the upload
    /// compares hashes.
    /// </summary>
    public static string Hash(byte[] data) => Convert.ToHexString(MD5.HashData(data));

    /// <summary>A project of the user (with a version whose XML uses those images); answers its key and client id.</summary>
    public static (long pk, Guid id) NewProject(User user, int productSubType = 1, params string[] imageIDs)
    {
        // The client id is a new GUID so every project is distinct; the database assigns the key
        // returned by RETURNING.
        Guid id = Guid.NewGuid();
        long pk = (long)Db.Scalar("INSERT INTO userprojects (clientid, userid, productsubtypepk) VALUES ($1, $2, $3) RETURNING userprojectpk", id, user.ID, productSubType);
        string images = string.Concat(imageIDs.Select(i => $"<image id=\"{i}\"/>"));
        // The version XML has one page, an image element for each given id, and one extra image
        // marked as a server resource, so list and view pages see a mix of user images and
        // resource images.
        Db.Scalar("INSERT INTO userprojectversions (userprojectpk, versionnumber, projectxml) VALUES ($1, 1, $2::xml)", pk,
            $"<Project id=\"{id}\"><pages><page id=\"{Guid.NewGuid()}\"/></pages><images>{images}<image id=\"{Guid.NewGuid()}\" isServerResource=\"true\"/></images></Project>");
        return (pk, id);
    }

    /// <summary>Posts an image to UserImageUpload.aspx as the editor does.</summary>
    public static Task<string> Upload(string token, string clientID, string file, params (string name, string value)[] fields)
    {
        // clientID and installationID are always sent; a null token or file leaves that part out
        // so tests can reach the anonymous and missing-file paths.
        var form = new MultipartFormDataContent { { new StringContent(clientID), "clientID" }, { new StringContent(Db.Installation), "installationID" } };
        if (token != null) form.Add(new StringContent(token), "token");
        if (file != null) form.Add(new ByteArrayContent(Fixture(file)), "fileChunk", file);
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return Web.Post("UserImageUpload.aspx", form);
    }

    /// <summary>The stored files of an image, by type: (type, bucket/key).</summary>
    public static List<(int type, string path)> Files(string clientID)
    {
        // Types 0 to 3 are queried one at a time, so the list is ordered by type and skips a type
        // that has no row.
        var files = new List<(int, string)>();
        for (int type = 0; type < 4; type++)
            if (Db.Scalar("SELECT f.filepath FROM userimages u JOIN images i ON i.pk = u.imagepk JOIN s3buckets b ON b.bucketid = u.bucketid " +
                          "CROSS JOIN LATERAL (SELECT b.name || '/' || u.s3path AS filepath) f WHERE i.clientid = $1 AND u.imagetype = $2", clientID.Replace("-", ""), type) is string path)
                files.Add((type, path));
        return files;
    }

    public static Task<byte[]> S3(string path) => new HttpClient().GetByteArrayAsync("http://127.0.0.1:4568/" + path);

    /// <summary>Width and height of a JPEG, from its start-of-frame segment.</summary>
    public static (int w, int h) JpegSize(byte[] jpeg)
    {
        // Index 2 skips the start-of-image marker; each segment then holds 0xFF, a marker byte,
        // and a big-endian length that counts itself but not the two marker bytes.
        for (int i = 2; i < jpeg.Length;)
        {
            int marker = jpeg[i + 1], length = jpeg[i + 2] << 8 | jpeg[i + 3];
            // Markers C0, C1 and C2 are start-of-frame segments, holding a precision byte, then
            // height and then width; width is returned first. With height bytes 00 40 and width
            // bytes 00 20, the answer is (32, 64).
            if (marker is 0xC0 or 0xC1 or 0xC2) return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
            // The next segment starts after the two marker bytes plus the length; a segment at 2
            // with length 16 leads to 20. Reaching the end without a frame throws.
            i += 2 + length;
        }
        throw new InvalidDataException("no frame");
    }

    [Fact]
    public async Task UploadTurnsPhotoByExifStoresCopiesAndRegisters()
    {
        User user = await NewUser();
        string id = Guid.NewGuid().ToString();
        XElement result = XElement.Parse(await Upload(user.Token, id, "photo.jpg", ("fileType", "0"), ("doCreateCopies", "true"), ("quality", "100")));
        Assert.Equal("0", result.Element("Result").Value);
        // The answer gives the size after the EXIF orientation is applied: 64 high and 32 wide.
        Assert.Equal(("64", "32"), (result.Element("height").Value, result.Element("width").Value));
        using JsonDocument exif = JsonDocument.Parse(result.Element("exif").Value);
        Assert.Equal("Test Cam", exif.RootElement.GetProperty("Model").GetString());
        // Orientation 6 is the EXIF value for a picture that must be turned a quarter turn; the
        // stored type 0 file below must already be 32 wide and 64 high.
        Assert.Equal(6, exif.RootElement.GetProperty("Orientation").GetInt32());
        var files = Files(id);
        // doCreateCopies makes all four image types; type 3 is the thumbnail, named t_ followed by
        // the hyphen-free client id, and also recorded in userimagecache for the owner.
        Assert.Equal(new[] { 0, 1, 2, 3 }, files.Select(f => f.type));
        Assert.Equal((32, 64), JpegSize(await S3(files[0].path)));
        Assert.EndsWith("/t_" + id.Replace("-", "") + ".jpg", files[3].path);
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM userimagecache WHERE ownerid = $1 AND thumbnailpath = $2", user.ID.ToString("N"), files[3].path));
    }

    [Fact]
    public async Task UploadConvertsTiffToJpegAndKeepsPngAsPng()
    {
        User user = await NewUser();
        string tiff = Guid.NewGuid().ToString(), png = Guid.NewGuid().ToString();
        Assert.Equal("0", Web.Result(await Upload(user.Token, tiff, "scan.tif", ("fileType", "2"))));
        // A TIFF posted with fileType 2 is stored as a single JPEG of 48 by 24 pixels.
        Assert.Equal((48, 24), JpegSize(await S3(Files(tiff).Single().path)));
        Assert.Equal("0", Web.Result(await Upload(user.Token, png, "drawing.png", ("fileType", "0"), ("doCreateCopies", "true"))));
        Assert.All(Files(png), f => Assert.EndsWith(".png", f.path));
        // 0x89 is the first byte of the PNG signature, so the stored type 0 file is still a PNG.
        Assert.Equal(0x89, (await S3(Files(png)[0].path))[0]);
    }

    [Fact]
    public async Task UploadBringsPhotoToSrgb()
    {
        User user = await NewUser();
        string id = Guid.NewGuid().ToString();
        Assert.Equal("0", Web.Result(await Upload(user.Token, id, "adobe.jpg", ("fileType", "0"), ("fileHash", Hash(Fixture("adobe.jpg"))))));
        // Latin-1 maps each byte to one character, so the embedded color profile's text can be
        // searched in the stored bytes.
        string stored = Encoding.Latin1.GetString(await S3(Files(id).Single().path));
        Assert.Contains("sRGB", stored);
        Assert.DoesNotContain("Adobe RGB", stored);
    }

    [Fact]
    public async Task UploadChecksHashFileClientAndToken()
    {
        User user = await NewUser();
        string hash = Hash(Fixture("srgb.jpg"));
        // The hash is sent in lowercase and must still match; the next call changes its first
        // digit to make it differ.
        Assert.Equal("0", Web.Result(await Upload(user.Token, Guid.NewGuid().ToString(), "srgb.jpg", ("fileType", "0"), ("fileHash", hash.ToLower()))));
        Assert.Equal("22", Web.Result(await Upload(user.Token, Guid.NewGuid().ToString(), "srgb.jpg", ("fileType", "0"), ("fileHash", "0" + hash[1..]))));
        Assert.Equal("38", Web.Result(await Upload(user.Token, Guid.NewGuid().ToString(), null, ("fileType", "0"))));
        Assert.Equal("16", Web.Result(await Upload(user.Token, " ", "srgb.jpg", ("fileType", "0"))));
        // A missing fileType gives 12, a bad token 10, a blank clientID 16, no file 38.
        Assert.Equal("12", Web.Result(await Upload(user.Token, Guid.NewGuid().ToString(), "srgb.jpg")));
        Assert.Equal("10", Web.Result(await Upload("bad", Guid.NewGuid().ToString(), "srgb.jpg", ("fileType", "0"))));
        // With sendChangesets the answer is JSON instead of XML; without a projectID it reports 8.
        Assert.Equal("{\"Result\":8}", await Upload(user.Token, Guid.NewGuid().ToString(), "srgb.jpg", ("fileType", "0"), ("sendChangesets", "1")));
    }

    [Fact]
    public async Task UploadOfHeldImageLinksItToTheAccountWithoutStoringAgain()
    {
        User first = await NewUser(), second = await NewUser();
        string id = Guid.NewGuid().ToString();
        Assert.Equal("0", Web.Result(await Upload(first.Token, id, "srgb.jpg", ("fileType", "0"))));
        // Another account posting different bytes under an id already held is refused with 22, and
        // its check then gives 3.
        Assert.Equal("22", Web.Result(await Upload(second.Token, id, "photo.jpg", ("fileType", "0"))));
        Assert.Equal("3", Web.Result(await Web.Get($"CheckUserImage.aspx?token={WebUtility.UrlEncode(second.Token)}&clientID={id}&quality=0&installationID={Db.Installation}")));
        // Posting the same bytes links the held image to the second account; Single below confirms
        // no second copy was stored.
        Assert.Equal("0", Web.Result(await Upload(second.Token, id, "srgb.jpg", ("fileType", "0"))));
        Assert.Single(Files(id));
        Assert.Equal("0", Web.Result(await Web.Get($"CheckUserImage.aspx?token={WebUtility.UrlEncode(second.Token)}&clientID={id}&quality=0&installationID={Db.Installation}")));
    }

    [Fact]
    public async Task UploadWithChangesetsAnswersProjectCacheJson()
    {
        User user = await NewUser();
        var project = NewProject(user, 42);
        string id = Guid.NewGuid().ToString();
        // The cs fields, sectionID and nodeID describe the image for the project cache, which must
        // then hold the filename and the turned size, a reference with the section, and the image
        // in printPages.
        string json = await Upload(user.Token, id, "photo.jpg", ("fileType", "0"), ("sendChangesets", "1"), ("projectID", project.pk.ToString()),
            ("csDateTaken", "2026-06-01"), ("csDateLastModified", "2026-06-02"), ("csFilename", "beach.jpg"), ("sectionID", "s1"), ("nodeID", "n1"));
        using JsonDocument answer = JsonDocument.Parse(json);
        Assert.Equal(0, answer.RootElement.GetProperty("Result").GetInt32());
        Assert.Equal(project.pk, answer.RootElement.GetProperty("projectID").GetInt64());
        using JsonDocument cached = JsonDocument.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:9121/projects/{project.pk}"));
        JsonElement image = cached.RootElement.GetProperty("images").GetProperty(id);
        Assert.Equal(("beach.jpg", 32, 64), (image.GetProperty("filename").GetString(), image.GetProperty("width").GetInt32(), image.GetProperty("height").GetInt32()));
        Assert.Equal("s1", cached.RootElement.GetProperty("imageRefs")[0].GetProperty("sectionID").GetString());
        Assert.Equal(id, cached.RootElement.GetProperty("printPages")[0].GetString());
        var other = NewProject(await NewUser());
        // A project of another account gives {"Result":3}.
        Assert.Equal("{\"Result\":3}", await Upload(user.Token, Guid.NewGuid().ToString(), "photo.jpg", ("fileType", "0"), ("sendChangesets", "1"),
            ("projectID", other.pk.ToString()), ("csDateTaken", "d"), ("csDateLastModified", "d"), ("csFilename", "f")));
    }

    [Fact]
    public async Task PortraitUploadWithoutTokenGoesToProjectOwner()
    {
        User owner = await NewUser();
        var project = NewProject(owner);
        string id = Guid.NewGuid().ToString();
        (string, string)[] fields = { ("fileType", "0"), ("sendChangesets", "1"), ("projectID", project.pk.ToString()), ("csDateTaken", "d"),
            ("csDateLastModified", "d"), ("csFilename", "kid.jpg") };
        // Without a token the upload is refused unless it names a portrait; with portraitID and
        // portraitImageID it is stored for the owner of the project.
        Assert.Equal("{\"Result\":10}", await Upload(null, id, "photo.jpg", fields));
        Assert.Contains("\"Result\":0", await Upload(null, id, "photo.jpg", fields.Append(("portraitID", "person7")).Append(("portraitImageID", id)).ToArray()));
        Assert.Equal(owner.ID.ToString("N"), Db.Scalar("SELECT ownerid FROM userimages u JOIN images i ON i.pk = u.imagepk WHERE i.clientid = $1", id.Replace("-", "")));
        using JsonDocument cached = JsonDocument.Parse(await new HttpClient().GetStringAsync($"http://127.0.0.1:9121/projects/{project.pk}"));
        // The cache maps the portrait id to the image and marks the image with kind "p".
        Assert.Equal(id, cached.RootElement.GetProperty("photos").GetProperty("person7").GetString());
        Assert.Equal("p", cached.RootElement.GetProperty("images").GetProperty(id).GetProperty("kind").GetString());
    }

    [Fact]
    public async Task UploadWithoutTokenTakesATemporaryAccountButNoRegisteredOne()
    {
        User victim = await NewUser();
        string id = Guid.NewGuid().ToString(), temp = Guid.NewGuid().ToString("N");
        // A temporary account id that belongs to a registered account is refused with 10, and
        // nothing is stored.
        Assert.Equal("10", Web.Result(await Upload(null, id, "srgb.jpg", ("fileType", "0"), ("tempAccountID", victim.ID.ToString("N")))));
        Assert.Empty(Files(id));
        Assert.Equal("0", Web.Result(await Upload(null, id, "srgb.jpg", ("fileType", "0"), ("tempAccountID", temp))));
        // A fresh temporary id becomes the owner, kept in the same "N" form as posted.
        Assert.Equal(temp, Db.Scalar("SELECT ownerid FROM userimages u JOIN images i ON i.pk = u.imagepk WHERE i.clientid = $1", id.Replace("-", "")));
    }

    [Fact]
    public async Task CheckUserImageAnswersOkOrOutdated()
    {
        User user = await NewUser();
        string id = Guid.NewGuid().ToString(), hash = Hash(Fixture("srgb.jpg"));
        // Stored at quality 50, so checks with another quality or hash report it as outdated.
        await Upload(user.Token, id, "srgb.jpg", ("fileType", "0"), ("quality", "50"));
        Task<string> Check(string token, string clientID, string query) =>
            Web.Get($"CheckUserImage.aspx?token={WebUtility.UrlEncode(token)}&clientID={clientID}&installationID={Db.Installation}&{query}");
        // Matching quality and hash give 0; another quality or a wrong hash give 28; an unknown
        // image gives 3.
        Assert.Equal("0", Web.Result(await Check(user.Token, id, "quality=50&fileHash=" + hash)));
        Assert.Equal("28", Web.Result(await Check(user.Token, id, "quality=80")));
        Assert.Equal("28", Web.Result(await Check(user.Token, id, "quality=50&fileHash=ABC")));
        Assert.Equal("3", Web.Result(await Check(user.Token, Guid.NewGuid().ToString(), "quality=0")));
        Assert.Equal("6", Web.Result(await Check("bad", id, "quality=0")));
        // A token from Db.Token for a new GUID is refused like a bad token, with 6.
        Assert.Equal("6", Web.Result(await Check(await Db.Token(0, Guid.NewGuid().ToString()), id, "quality=0")));
        // A quality that is not a number yields an empty body rather than a result code.
        Assert.Equal("", await Check(user.Token, id, "quality=x"));
    }

    [Fact]
    public async Task GetUserImagesListsProjectImagesOfUser()
    {
        User user = await NewUser();
        string id = Guid.NewGuid().ToString();
        await Upload(user.Token, id, "photo.jpg", ("fileType", "0"), ("doCreateCopies", "true"));
        // The project names the uploaded image and one id that was never uploaded; only the
        // uploaded one must be listed.
        var project = NewProject(user, 1, id, Guid.NewGuid().ToString());
        string token = "&token=" + WebUtility.UrlEncode(user.Token);
        XElement list = XElement.Parse(await Web.Get($"GetUserImages.aspx?projectID={project.id}&userID={user.ID}" + token));
        XElement image = Assert.Single(list.Elements("TotalImage"));
        Assert.Equal(id.Replace("-", ""), image.Element("ClientID").Value);
        // The listed thumbnail path is the stored type 3 file.
        Assert.Equal(Files(id)[3].path, image.Element("ThumbnailPath").Value);
        Assert.Empty(XElement.Parse(await Web.Get($"GetUserImages.aspx?projectID={NewProject(user).id}&userID={user.ID}" + token)).Elements());
        // An unknown project, a missing userID, a missing token, or the token of another account
        // all give the same message.
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get($"GetUserImages.aspx?projectID={Guid.NewGuid()}&userID={user.ID}" + token)).Element("Message").Value);
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get($"GetUserImages.aspx?projectID={project.id}" + token)).Element("Message").Value);
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get($"GetUserImages.aspx?projectID={project.id}&userID={user.ID}")).Element("Message").Value);
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get($"GetUserImages.aspx?projectID={project.id}&userID={user.ID}&token={WebUtility.UrlEncode((await NewUser()).Token)}")).Element("Message").Value);
    }

    [Fact]
    public async Task ViewImagesShowsThumbnailsOfProject()
    {
        User user = await NewUser();
        string id = Guid.NewGuid().ToString();
        await Upload(user.Token, id, "photo.jpg", ("fileType", "0"));
        var project = NewProject(user, 1, id);
        string page = await Web.Get($"ViewImages.aspx?token={WebUtility.UrlEncode(user.Token)}&installationID={Db.Installation}&clientID={project.id}");
        // The page links type 0 files below Images/; an image without a stored file is shown with
        // notfound.gif.
        string src = "Images/" + Files(id)[0].path;
        Assert.Contains($"src=\"{src}\"", page);
        Assert.Contains("src=\"Images/notfound.gif\"", page);
        // Web.Client serves the relative link, and the picture it returns is the turned 32 by 64
        // original.
        Assert.Equal((32, 64), JpegSize(await Web.Client.GetByteArrayAsync(src)));
        // With a bad token the page shows no image inputs.
        Assert.DoesNotContain("type=\"image\"", await Web.Get($"ViewImages.aspx?token=bad&installationID={Db.Installation}&clientID={project.id}"));
    }

    [Fact]
    public async Task GetUserImageByEmailAndIDAnswersPath()
    {
        User user = await NewUser(), second = await NewUser();
        string id = Guid.NewGuid().ToString();
        await Upload(user.Token, id, "srgb.jpg", ("fileType", "0"));
        await Upload(second.Token, id, "srgb.jpg", ("fileType", "0"));
        // The email is matched regardless of case, the image id with or without hyphens, and the
        // second account that shares the image gets the same path.
        foreach (var (email, imageID) in new[] { (user.Email.ToUpper(), id), (user.Email, id.Replace("-", "")), (second.Email, id) })
        {
            XElement found = XElement.Parse(await Web.Get($"ServerImport/GetUserImageByEmailAndID.aspx?email={email}&imageID={imageID}"));
            Assert.Equal(("0", Files(id)[0].path), (found.Element("Result").Value, found.Element("Path").Value));
        }
        // An account without the image gives -1000; a missing email gives ReturnCodeUnknown.
        Assert.Equal("-1000", Web.Result(await Web.Get($"ServerImport/GetUserImageByEmailAndID.aspx?email={(await NewUser()).Email}&imageID={id}")));
        Assert.Equal("ReturnCodeUnknown", Web.Result(await Web.Get($"ServerImport/GetUserImageByEmailAndID.aspx?imageID={id}")));
    }

    [Fact]
    public async Task FixMissingImageRegistersFilesHeldInS3Again()
    {
        User user = await NewUser();
        var project = NewProject(user);
        string id = Guid.NewGuid().ToString(), n = id.Replace("-", "");
        await Upload(user.Token, id, "srgb.jpg", ("fileType", "0"), ("doCreateCopies", "true"));
        // Rows pointing at the image by imagepk are deleted before the images row, because their
        // subquery finds the key only while that row exists; the files stay in S3.
        foreach (string table in new[] { "userimagecache", "userimages", "accountimages", "images" })
            Db.Scalar($"DELETE FROM {table} WHERE {(table is "userimagecache" or "images" ? "clientid = $1" : "imagepk IN (SELECT pk FROM images WHERE clientid = $1)")}", n);
        string url = $"FixMissingImage.aspx?tokenData={WebUtility.UrlEncode(user.Token)}&projectPK={project.pk}&sectionID=s2&clientID=";
        using JsonDocument answer = JsonDocument.Parse(await Web.Get(url + id));
        Assert.Equal(0, answer.RootElement.GetProperty("Result").GetInt32());
        // Repair registers again all four types found in storage, each at quality 100, so the
        // check at quality 100 passes.
        Assert.Equal(new[] { 0, 1, 2, 3 }, Files(id).Select(f => f.type));
        Assert.Equal(4L, Db.Scalar("SELECT COUNT(*) FROM userimages u JOIN images i ON i.pk = u.imagepk WHERE i.clientid = $1 AND u.quality = 100", n));
        Assert.Equal("0", Web.Result(await Web.Get($"CheckUserImage.aspx?token={WebUtility.UrlEncode(user.Token)}&clientID={id}&quality=100&installationID={Db.Installation}")));
        // The recorded size of type 1 must equal the byte length of its stored object.
        Assert.Equal((await S3(Files(id)[1].path)).Length, Db.Scalar("SELECT u.filesize FROM userimages u JOIN images i ON i.pk = u.imagepk WHERE i.clientid = $1 AND u.imagetype = 1", n));
        // An id with no files in storage still answers Result 0; a bad token gives 6.
        Assert.Equal("{\"Result\":0}", await Web.Get(url + Guid.NewGuid()));
        Assert.Equal("{\"Result\":6}", await Web.Get($"FixMissingImage.aspx?tokenData=bad&projectPK={project.pk}&clientID={id}"));
    }
}
