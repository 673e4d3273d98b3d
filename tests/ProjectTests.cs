/*
 * Drives the project pages the way the editor does, through Editor, a client for one fresh
 * account. Editor.New creates and logs in an account through Db and reads its account id.
 * ProjectXML builds a two-page project with one user image and one server-resource image. Form
 * always carries the token and installation id, PostProject adds the project file (optionally
 * gzipped), and Upload returns the numeric projectID from the reply. LatestVersion reads a
 * project's newest version id from the database, so tests can compare it with what the pages
 * report.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>An account and its projects, made as the editor makes them.</summary>
public class Editor
{
    /// <summary>
    /// New fills all three fields. Tests also build an Editor with only Token set to "bad" to send
    /// forms with a rejected token; Email and AccountID stay null there.
    /// </summary>
    public string Email, Token, AccountID;

    public static async Task<Editor> New()
    {
        string email = Db.NewAccount("pw");
        // The account id is read as text so that tests can put it into query strings and SQL
        // parameters as a string.
        return new Editor { Email = email, Token = await Db.Login(email), AccountID = (string)Db.Scalar("SELECT accountid::text FROM accounts WHERE email = $1", email) };
    }

    /// <summary>A project XML with two pages, a user image and a server resource.</summary>
    public static string ProjectXML(string clientID, string imageID, int version = 3, string name = "Trip") =>
        $"<Project id=\"{clientID}\" name=\"{name}\" type=\"101\" style=\"1\" cover=\"linen\" version=\"{version}\" theme=\"sea\"><pages><page id=\"p1\"><well x=\"1\"/></page><page id=\"p2\"/></pages>" +
        $"<images><image id=\"{imageID}\" path=\"u/a.jpg\"/><image id=\"{Guid.NewGuid()}\" isServerResource=\"true\" path=\"bg/b.jpg\"/></images></Project>";

    /// <summary>
    /// Token and installation id come first, and the caller's fields are added after them in the
    /// order given.
    /// </summary>
    public MultipartFormDataContent Form(params (string name, string value)[] fields)
    {
        var form = new MultipartFormDataContent { { new StringContent(Token), "token" }, { new StringContent(Db.Installation), "installationID" } };
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return form;
    }

    /// <summary>Posts a project file to a page (gzipped with Content-Encoding: gzip when asked); answers the reply.</summary>
    public async Task<string> PostProject(string page, string xml, bool gzip = false, params (string, string)[] fields)
    {
        // With gzip, the whole file is compressed and Content-Encoding is set on the multipart
        // body. The GZipStream is disposed before ToArray so the archive is complete.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xml);
        if (gzip)
        {
            var zipped = new MemoryStream();
            using (var zip = new GZipStream(zipped, CompressionMode.Compress)) zip.Write(bytes);
            bytes = zipped.ToArray();
        }
        MultipartFormDataContent form = Form(fields);
        form.Add(new ByteArrayContent(bytes), "projectXML", "project.xml");
        var request = new HttpRequestMessage(HttpMethod.Post, page) { Content = form };
        if (gzip) request.Content.Headers.ContentEncoding.Add("gzip");
        return await (await Web.Client.SendAsync(request)).Content.ReadAsStringAsync();
    }

    /// <summary>Uploads a project; answers its projectID.</summary>
    public async Task<string> Upload(string xml, params (string, string)[] fields) =>
        XElement.Parse(await PostProject("UserProjectUpload.aspx", xml, false, fields)).Element("projectID").Value;

    /// <summary>
    /// Takes the version with the highest versionnumber and formats its GUID as 32 hex digits
    /// without hyphens, the form the pages' versionID attributes are compared against.
    /// </summary>
    public static string LatestVersion(string projectID) =>
        ((Guid)Db.Scalar("SELECT versionid FROM userprojectversions WHERE userprojectpk = $1 ORDER BY versionnumber DESC LIMIT 1", long.Parse(projectID))).ToString("N");
}

/// <summary>Uploading, checking, reading, publishing, recovering and exporting user projects.</summary>
public class ProjectTests
{
    [Fact]
    public async Task UploadStoresProjectThatPagesGiveBack()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString();
        // The first upload is gzipped, and its reply carries Result 0 and the numeric projectID.
        XElement uploaded = XElement.Parse(await editor.PostProject("UserProjectUpload.aspx", Editor.ProjectXML(clientID, Guid.NewGuid().ToString()), gzip: true));
        Assert.Equal("0", uploaded.Element("Result").Value);
        string projectID = uploaded.Element("projectID").Value;
        // A second upload with the same client id adds a version to the same project rather than
        // making a new one. That is why the project then shows Versions 2 and the newer name.
        Assert.Equal(projectID, await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString(), name: "Trip 2")));

        string get = $"GetUserProject.aspx?projectID={clientID}&userID={editor.AccountID}&token=";
        XElement project = XElement.Parse(await Web.Get(get + WebUtility.UrlEncode(editor.Token)));
        Assert.Equal(projectID, project.Element("UserProjectPK").Value);
        Assert.Equal("Trip 2", project.Element("Name").Value);
        Assert.Equal("3", project.Element("ProjectXMLVersion").Value);
        Assert.Equal("2", project.Element("Versions").Value);
        // A wrong user id, another account's token and a missing token all get the same message.
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get($"GetUserProject.aspx?projectID={clientID}&userID={Guid.NewGuid()}&token={WebUtility.UrlEncode(editor.Token)}")).Element("Message").Value);
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get(get + WebUtility.UrlEncode((await Editor.New()).Token))).Element("Message").Value);
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get(get)).Element("Message").Value);

        string grid = await Web.Get($"ViewProjects.aspx?installationID={Db.Installation}&token={WebUtility.UrlEncode(editor.Token)}");
        // The project grid shows the numeric id, the name, the client id and the version count in
        // one row.
        Assert.Contains($"<td>{projectID}</td><td>Trip 2</td><td>{clientID}</td><td>2</td>", grid);
    }

    [Fact]
    public async Task UploadRefusesBadTokenAndProjectOfAnotherAccount()
    {
        Editor editor = await Editor.New(), other = await Editor.New();
        string xml = Editor.ProjectXML(Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        string othersProject = await other.Upload(Editor.ProjectXML(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
        // Naming another account's projectID refuses the upload with 2, a bad token gets 6, and a
        // form with no project file gets 2.
        XElement refused = XElement.Parse(await editor.PostProject("UserProjectUpload.aspx", xml, false, ("projectID", othersProject)));
        Assert.Equal("2", refused.Element("Result").Value);
        Assert.Equal("6", Web.Result(await new Editor { Token = "bad" }.PostProject("UserProjectUpload.aspx", xml)));
        Assert.Equal("2", Web.Result(await Web.Post("UserProjectUpload.aspx", editor.Form())));
    }

    [Fact]
    public async Task CheckListsUserImagesTheServerDoesNotHold()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString(), imageID = Guid.NewGuid().ToString();
        await editor.Upload(Editor.ProjectXML(clientID, imageID));
        XElement check = XElement.Parse(await Web.Post("UserProjectCheck.aspx", editor.Form(("clientID", clientID))));
        Assert.Equal("0", check.Element("Result").Value);
        // Only the user image is listed as missing; the server-resource image is not.
        Assert.Equal(new[] { imageID }, check.Element("MissingAssets").Elements("ClientID").Select(e => e.Value));
        // An unknown client id answers 34, another account's projectID 2, and a form without a
        // client id 8.
        Assert.Equal("34", Web.Result(await Web.Post("UserProjectCheck.aspx", editor.Form(("clientID", Guid.NewGuid().ToString())))));
        string projectID = await (await Editor.New()).Upload(Editor.ProjectXML(Guid.NewGuid().ToString(), imageID));
        Assert.Equal("2", Web.Result(await Web.Post("UserProjectCheck.aspx", editor.Form(("clientID", clientID), ("projectID", projectID)))));
        Assert.Equal("8", Web.Result(await Web.Post("UserProjectCheck.aspx", editor.Form())));
    }

    [Fact]
    public async Task PublishedVersionIsListedGivenAndTakenBack()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N");
        // publish=1 publishes the uploaded version as part of the upload.
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString(), name: "First"), ("publish", "1"));
        string first = Editor.LatestVersion(projectID);
        var request = new HttpRequestMessage(HttpMethod.Post, "Server/GetProjectPublished.aspx") { Content = editor.Form(("clientID", clientID)) };
        // The reply is asked for gzipped and checked for Content-Encoding gzip, then decompressed
        // here before parsing.
        request.Headers.AcceptEncoding.ParseAdd("gzip");
        HttpResponseMessage response = await Web.Client.SendAsync(request);
        Assert.Contains("gzip", response.Content.Headers.ContentEncoding);
        XElement published = XElement.Parse(new StreamReader(new GZipStream(await response.Content.ReadAsStreamAsync(), CompressionMode.Decompress)).ReadToEnd());
        Assert.Equal(first, published.Element("PublishedUserProject").Attribute("versionID").Value);
        Assert.Equal("sea", published.Element("PublishedUserProject").Element("Project").Attribute("theme").Value);

        // The second upload stays unpublished until UserProjectPublish is called with its version
        // id. The publish list then shows that version.
        await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString(), name: "Second"));
        string second = Editor.LatestVersion(projectID);
        Assert.Equal("0", Web.Result(await Web.Post("Server/UserProjectPublish.aspx", editor.Form(("clientID", clientID), ("versionID", second)))));
        XElement listed = XElement.Parse(await Web.Post("Server/GetUserProjectPublishList.aspx", editor.Form())).Element("PublishedProjects").Element("Project");
        Assert.Equal((projectID, second, "Second"), (listed.Attribute("projectID").Value, listed.Attribute("versionID").Value, listed.Attribute("name").Value));
        // A projectVersion of 2 filters the published list down to nothing.
        Assert.Empty(XElement.Parse(await Web.Post("Server/GetUserProjectPublishList.aspx", editor.Form(("projectVersion", "2")))).Element("PublishedProjects").Elements());
        // When clientVersionID matches the published version, the reply says upToDate and leaves
        // out the project body.
        XElement upToDate = XElement.Parse(await Web.Post("Server/GetProjectPublished.aspx", editor.Form(("clientID", clientID), ("clientVersionID", second)))).Element("PublishedUserProject");
        Assert.Equal("true", upToDate.Attribute("upToDate").Value);
        Assert.Null(upToDate.Element("Project"));

        // After unpublishing, reading the published project answers 7. A second unpublish answers
        // 34, in XML or as JSON. A bad token answers 7 as JSON.
        string json = await Web.Post("Server/UserProjectUnPublish.aspx?responseFormat=json", editor.Form(("clientID", clientID)));
        Assert.Equal(0, JsonDocument.Parse(json).RootElement.GetProperty("Result").GetInt32());
        Assert.Equal("7", Web.Result(await Web.Post("Server/GetProjectPublished.aspx", editor.Form(("clientID", clientID)))));
        Assert.Equal("34", Web.Result(await Web.Post("Server/UserProjectUnPublish.aspx", editor.Form(("clientID", clientID)))));
        Assert.Equal("{\"Result\":34}", await Web.Post("Server/UserProjectUnPublish.aspx?responseFormat=json", editor.Form(("clientID", clientID))));
        Assert.Equal("{\"Result\":7}", await Web.Post("Server/UserProjectUnPublish.aspx?responseFormat=json", new Editor { Token = "bad" }.Form(("clientID", clientID))));
    }

    [Fact]
    public async Task PublishRefusesUnknownOrMissingVersionAndBadToken()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N");
        await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()));
        // An unknown version id answers 34, a missing version id 7, and a bad token on the list
        // page 7.
        Assert.Equal("34", Web.Result(await Web.Post("Server/UserProjectPublish.aspx", editor.Form(("clientID", clientID), ("versionID", Guid.NewGuid().ToString())))));
        Assert.Equal("7", Web.Result(await Web.Post("Server/UserProjectPublish.aspx", editor.Form(("clientID", clientID)))));
        Assert.Equal("7", Web.Result(await Web.Post("Server/GetUserProjectPublishList.aspx", new Editor { Token = "bad" }.Form())));
    }

    [Fact]
    public async Task CrashedProjectIsRecoveredAsNewVersion()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString();
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()));
        // the page puts the recovered project in the reply with its XML declaration
        string reply = await editor.PostProject("Server/RecoverCrashedUserProject.aspx", Editor.ProjectXML(clientID, Guid.NewGuid().ToString(), name: "Saved"), gzip: true);
        // An XML declaration is only allowed at the start of a document, so XElement.Parse would
        // throw on the one nested in the reply. It is cut out first.
        XElement recovered = XElement.Parse(System.Text.RegularExpressions.Regex.Replace(reply, @"<\?xml[^>]*\?>", ""));
        Assert.Equal("0", recovered.Element("Result").Value);
        XElement project = recovered.Element("PublishedUserProject");
        // The recovered project becomes version 2 after the first upload's version 1, and the
        // stored row is marked recovered.
        Assert.Equal((projectID, "2", "Saved"), (project.Attribute("projectID").Value, project.Attribute("versionNumber").Value, project.Attribute("name").Value));
        Assert.Equal(true, Db.Scalar("SELECT recovered FROM userprojectversions WHERE versionid = $1", Guid.Parse(project.Attribute("versionID").Value)));
        // A truncated project file answers 7.
        Assert.Equal("7", Web.Result(await editor.PostProject("Server/RecoverCrashedUserProject.aspx", "<Project id=")));
    }

    [Fact]
    public async Task WhiteLabelProjectIsFinalizedOnceByItsOwner()
    {
        Editor editor = await Editor.New(), other = await Editor.New();
        string projectID = await editor.Upload(Editor.ProjectXML(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
        // Another account answers 34 and the owner answers 0. A second finalize answers 20, and
        // the render job created has job type F.
        Assert.Equal("34", Web.Result(await Web.Post("Server/WhiteLabelFinalize.aspx", other.Form(("projectPK", projectID)))));
        Assert.Equal("0", Web.Result(await Web.Post("Server/WhiteLabelFinalize.aspx", editor.Form(("projectPK", projectID)))));
        Assert.Equal("20", Web.Result(await Web.Post("Server/WhiteLabelFinalize.aspx", editor.Form(("projectPK", projectID)))));
        Assert.Equal("F", Db.Scalar("SELECT jobtype::text FROM rendererjobs WHERE userprojectpk = $1", long.Parse(projectID)));
    }

    [Fact]
    public async Task PSPAExportGoesToBucketAndRecipients()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N"), recipient = $"pspa{Guid.NewGuid():N}@example.com";
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()));
        // The recipient list also holds an entry that is not an address, and the export still
        // answers 0.
        Assert.Equal("0", Web.Result(await Web.Post("ExportPSPA.aspx", editor.Form(("projectPK", projectID), ("recipients", recipient + ",nobody")))));
        long export = (long)Db.Scalar("SELECT pspaexportpk FROM pspaexports WHERE userprojectpk = $1", long.Parse(projectID));
        // The exported project is stored in the PSPA bucket under the client id and the new
        // export's key, and the valid recipient gets mail.
        Assert.Contains($"id=\"{clientID}\"", await new HttpClient().GetStringAsync($"http://127.0.0.1:4568/vellevan-pspa/pspa/{clientID}/{export}.xml"));
        string mail = await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email");
        Assert.Contains(recipient, mail);
        // Another account's token answers 34, and a form without the installation id answers 8.
        Assert.Equal("34", Web.Result(await Web.Post("ExportPSPA.aspx", (await Editor.New()).Form(("projectPK", projectID)))));
        var noInstallation = new MultipartFormDataContent { { new StringContent(editor.Token), "token" }, { new StringContent(projectID), "projectPK" } };
        Assert.Equal("8", Web.Result(await Web.Post("ExportPSPA.aspx", noInstallation)));
    }
}
