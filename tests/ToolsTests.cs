/*
 * Checks the admin tool pages by posting their forms and reading back the text areas or XML they
 * answer. It covers key generation, encryption round trips, login token viewing, GUID creation,
 * bug reports and the error page. The encryption tests feed the output of one postback into the
 * next, so each pair checks that both directions use the same module and set.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>The admin tools: keys, encryption, tokens, GUIDs, bug reports, the error page.</summary>
public class ToolsTests
{
    [Fact]
    public async Task KeyGenerationShowsPilotLineWithNewKey()
    {
        string page = await Web.PostBack("KeyGeneration.aspx", ("ModuleNameValue", "Mod"), ("ModuleSetValue", "Set"), ("Submit", "Submit"));
        // The key line joins the module and set with an underscore, and its Base64 value must
        // decode to 32 bytes.
        Match line = Regex.Match(Web.TextArea(page, "scrambledKeys"), "<add key=\"Mod_Set\" value=\"([^\"]+)\" />");
        // The whole page is the failure message, so a missing line shows what the page rendered
        // instead.
        Assert.True(line.Success, page);
        Assert.Equal(32, Convert.FromBase64String(line.Groups[1].Value).Length);
    }

    [Fact]
    public async Task TestEncryptionRoundTripsText()
    {
        // Encrypt set to on selects encryption; the second postback leaves it out and so decrypts.
        string encrypted = Web.TextArea(await Web.PostBack("TestEncryption.aspx", ("ModuleNameValue", "VellevanX.Payment"), ("ModuleSetValue", "CreditCard"),
            ("Text2Process", "4111 1111"), ("Encrypt", "on"), ("Submit", "Submit")), "scrambledText");
        Assert.NotEqual("4111 1111", encrypted);
        string decrypted = Web.TextArea(await Web.PostBack("TestEncryption.aspx", ("ModuleNameValue", "VellevanX.Payment"), ("ModuleSetValue", "CreditCard"),
            ("Text2Process", encrypted), ("Submit", "Submit")), "scrambledText");
        Assert.Equal("4111 1111", decrypted);
    }

    [Fact]
    public async Task ViewTokenDecryptsLoginToken()
    {
        string encrypted = Web.TextArea(await Web.PostBack("TestEncryption.aspx", ("ModuleNameValue", "VellevanX.Account"), ("ModuleSetValue", "Login"),
            ("Text2Process", "<token>clear</token>"), ("Encrypt", "on"), ("Submit", "Submit")), "scrambledText");
        // ViewToken must give back the clear text of a token encrypted with the Login set of
        // VellevanX.Account.
        string page = await Web.PostBack("ViewToken.aspx", ("scrambledKeys", encrypted), ("Submit", "Submit"));
        Assert.Equal("<token>clear</token>", Web.TextArea(page, "clearKeys"));
    }

    [Fact]
    public async Task CreateGuidAnswersCountGuids()
    {
        XElement result = XElement.Parse(await Web.Get("Server/Tools/CreateGuid.aspx?count=3"));
        var guids = result.Descendants("guid").Select(g => Guid.Parse(g.Value)).ToList();
        // Three distinct values prove both that count is obeyed and that the GUIDs differ;
        // Guid.Parse fails the test on any malformed value.
        Assert.Equal(3, guids.Distinct().Count());
    }

    [Fact]
    public async Task SubmitBugSavesLogOrRefusesMissingInput()
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent("tester"), "from" },
            { new StringContent("it broke"), "message" },
            { new ByteArrayContent("log line"u8.ToArray()), "logs", "log.txt" }
        };
        Assert.Equal("SUCCESS", Web.Result(await Web.Post("Server/Tools/SubmitBug.aspx", form)));
        // The uploaded log is saved under /tmp/vellevanx/cache as a Bug_Log_ file holding exactly
        // the bytes sent.
        Assert.Contains(Directory.GetFiles("/tmp/vellevanx/cache", "Bug_Log_*.txt"), f => File.ReadAllText(f) == "log line");

        // A post carrying only from, with no message or log, answers UNDEFINED_ERROR.
        Assert.Equal("UNDEFINED_ERROR", Web.Result(await Web.Post("Server/Tools/SubmitBug.aspx", new FormUrlEncodedContent([new("from", "tester")]))));
    }

    [Fact]
    public async Task ErrorPageLogsItsMessageAndBookOptionsRenders()
    {
        string message = "Oops " + Guid.NewGuid().ToString("N");
        await Web.Get("Server/Web/ErrorPage.aspx?msg=" + Uri.EscapeDataString(message));
        // The message must appear in some .log file under /tmp/vellevanx/eventlog, searched
        // through all subdirectories.
        Assert.Contains(Directory.GetFiles("/tmp/vellevanx/eventlog", "*.log", SearchOption.AllDirectories), log => File.ReadAllText(log).Contains(message));
        (await Web.Client.GetAsync("Server/Web/BookOptions.aspx")).EnsureSuccessStatusCode();
    }
}
