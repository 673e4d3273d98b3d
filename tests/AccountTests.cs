/*
 * Drives the account pages over HTTP and checks what each one answers. Each test makes its own
 * account or token through Db, calls a page through Web, and reads the Result value.
 * LogUploadGoesToDevLogsBucket also reads back the uploaded object, and
 * SaveSettingsStoresForAccountOrAnswersError also counts the stored rows. Only Db.Installation is
 * shared between tests.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>Logging in, and the pages that take the token it gives.</summary>
public class AccountTests
{
    [Fact]
    public async Task LoginGivesTokenOrLoginError()
    {
        string email = Db.NewAccount("secret");
        XElement ok = XElement.Parse(await Web.Get($"LoginAccount.aspx?installationID={Db.Installation}&email={email}&password=secret"));
        Assert.Equal("0", ok.Element("Result").Value);
        Assert.False(string.IsNullOrEmpty(ok.Element("token").Value));
        Assert.Equal(email, ok.Element("email").Value);
        // The same account with a wrong password must give Result 10 instead of a token.
        Assert.Equal("10", Web.Result(await Web.Get($"LoginAccount.aspx?installationID={Db.Installation}&email={email}&password=wrong")));
    }

    [Fact]
    public async Task LoginWithCookiesAnswersJsonpOrRefusesBadCallback()
    {
        string email = Db.NewAccount("secret");
        string url = $"LoginAccount.aspx?installationID={Db.Installation}&email={email}&password=secret&cookies=true&callback=";
        HttpResponseMessage response = await Web.Client.GetAsync(url + "app.cb");
        string body = await response.Content.ReadAsStringAsync();
        // With cookies=true the answer is JSONP: the JSON object is wrapped in a call to the given
        // callback, and a tokenData cookie is set.
        Assert.StartsWith("app.cb({\"Result\":\"0\",\"token\":", body);
        Assert.EndsWith(");", body);
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("tokenData="));
        // A callback that begins with a digit is refused with HTTP 400 and gets no body to parse.
        Assert.Equal(HttpStatusCode.BadRequest, (await Web.Client.GetAsync(url + "1cb")).StatusCode);
        // A failed login is still wrapped in the callback, carrying Result 10.
        Assert.StartsWith("app.cb({\"Result\":\"10\"", await Web.Get(url.Replace("=secret", "=wrong") + "app.cb"));
    }

    [Fact]
    public async Task LogUploadGoesToDevLogsBucket()
    {
        string token = await Db.Token();
        string text = "log " + Guid.NewGuid();
        var gzipped = new MemoryStream();
        // The using block closes the GZipStream before ToArray is called, so the gzip trailer is
        // already written. Without that, the data would be truncated.
        using (var gzip = new GZipStream(gzipped, CompressionMode.Compress)) gzip.Write(Encoding.Unicode.GetBytes(text));
        var form = new MultipartFormDataContent
        {
            { new StringContent(token), "token" }, { new StringContent(Db.Installation), "installationID" },
            { new ByteArrayContent(gzipped.ToArray()), "logfile", "log.txt" }
        };
        var request = new HttpRequestMessage(HttpMethod.Post, "AccountLogging.aspx") { Content = form };
        // The log text is UTF-16 and gzipped, and the request is marked as gzip-encoded. The page
        // must recover the exact text, which the check below finds in the bucket.
        request.Content.Headers.ContentEncoding.Add("gzip");
        Assert.Equal("0", Web.Result(await (await Web.Client.SendAsync(request)).Content.ReadAsStringAsync()));

        XNamespace s3 = "http://doc.s3.amazonaws.com/2006-03-01/";
        // The test cannot know the stored key, so it lists every key under the LOG prefix and
        // fetches each one. Contains tolerates objects left by other runs.
        XElement list = XElement.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:4568/vellevan-devlogs?prefix=uploads/LOG/"));
        var texts = new List<string>();
        foreach (XElement key in list.Descendants(s3 + "Key"))
            texts.Add(await new HttpClient().GetStringAsync("http://127.0.0.1:4568/vellevan-devlogs/" + key.Value));
        Assert.Contains(text, texts);

        // A bad token gives Result 6. A valid token with no logfile part gives Result 3.
        Assert.Equal("6", Web.Result(await Web.Post("AccountLogging.aspx", new MultipartFormDataContent { { new StringContent("bad"), "token" }, { new StringContent(Db.Installation), "installationID" } })));
        Assert.Equal("3", Web.Result(await Web.Post("AccountLogging.aspx", new MultipartFormDataContent { { new StringContent(token), "token" }, { new StringContent(Db.Installation), "installationID" } })));
    }

    [Fact]
    public async Task SaveSettingsStoresForAccountOrAnswersError()
    {
        string email = Db.NewAccount("pw");
        string token = await Db.Login(email);
        // Builds the upload form. An empty fileHash is sent by default, and withFile controls
        // whether the XML file part is added.
        MultipartFormDataContent Form(string tokenValue, string name, bool withFile = true, string fileHash = "")
        {
            var form = new MultipartFormDataContent { { new StringContent(tokenValue), "token" }, { new StringContent(name), "settingsName" }, { new StringContent(fileHash), "fileHash" } };
            if (withFile) form.Add(new ByteArrayContent("<CalendarDays><day n=\"1\"/></CalendarDays>"u8.ToArray()), "file", "cd.xml");
            return form;
        }
        string count = "SELECT COUNT(*) FROM accountsettings s JOIN accounts a USING (accountid) WHERE a.email = $1";
        // The non-matching fileHash "00" is refused with Result 22, and no row is stored.
        Assert.Equal("22", Web.Result(await Web.Post("SaveSettingsXML.aspx", Form(token, "CalendarDays", fileHash: "00"))));
        Assert.Equal(0L, Db.Scalar(count, email));
        Assert.Equal("0", Web.Result(await Web.Post("SaveSettingsXML.aspx", Form(token, "CalendarDays"))));
        Assert.Equal("0", Web.Result(await Web.Post("SaveSettingsXML.aspx", Form(token, "VellevanPreferences"))));
        // Two different settings names for the account give two rows.
        Assert.Equal(2L, Db.Scalar(count, email));
        Assert.Equal("6", Web.Result(await Web.Post("SaveSettingsXML.aspx", Form("bad", "CalendarDays"))));
        // A missing file gives Result 24, and the unknown name Other gives Result 3.
        Assert.Equal("24", Web.Result(await Web.Post("SaveSettingsXML.aspx", Form(token, "CalendarDays", withFile: false))));
        Assert.Equal("3", Web.Result(await Web.Post("SaveSettingsXML.aspx", Form(token, "Other"))));
    }
}
