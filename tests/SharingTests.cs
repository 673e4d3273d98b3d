/*
 * Exercises sharing and collaboration through the account pages. Share posts a collateral XML for
 * a client ID, as the public share form does; Join runs the invitation flow, reading the
 * invitation ID out of the mail that the local mail catcher received. The tests check how share
 * results and preview URLs are built, how proofs skip the captcha, how shares are listed, how team
 * roles are edited and removed, and how a section is checked out to one member at a time. Each
 * test makes fresh editors and client IDs, so the tests do not see one another's rows.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>Shares of projects, proofs, collaboration teams and their sections.</summary>
public class SharingTests
{
    /// <summary>
    /// Collateral for two pages with a theme but no ratio attribute. One test swaps the theme for
    /// ratio="1.5" to get the other preview URL form.
    /// </summary>
    private const string Collateral = "<UserProjectCollateral numPages=\"2\" title=\"Trip\" style=\"1\" cover=\"linen\" theme=\"sea\"><items><filename>p1.jpg</filename><filename>p2.jpg</filename></items></UserProjectCollateral>";

    /// <summary>A response token of the reCAPTCHA stand-in, as its widget gives the browser.</summary>
    private static async Task<string> Captcha() =>
        JsonDocument.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:9111/recaptcha/api/token")).RootElement.GetProperty("token").GetString();

    /// <summary>
    /// Posts the fields, with clientID appended last, plus the collateral as a file part named
    /// shareProjectXML, and parses the answer.
    /// </summary>
    private static async Task<XElement> Share(Editor editor, string clientID, string xml, params (string, string)[] fields)
    {
        MultipartFormDataContent form = editor.Form(fields.Append(("clientID", clientID)).ToArray());
        form.Add(new StringContent(xml), "shareProjectXML", "share.xml");
        return XElement.Parse(await Web.Post("UserProjectShare.aspx", form));
    }

    /// <summary>
    /// Posts only the fields that editor.Form builds; it is used for the pages that take no XML
    /// part.
    /// </summary>
    private static Task<string> Post(string page, Editor editor, params (string, string)[] fields) => Web.Post(page, editor.Form(fields));

    /// <summary>
    /// Sends the XML as a part named collaborationRequestXML, unlike Join, which names its part
    /// request.
    /// </summary>
    private static Task<string> PostXML(string page, Editor editor, string projectID, string xml)
    {
        MultipartFormDataContent form = editor.Form(("projectID", projectID));
        form.Add(new StringContent(xml), "collaborationRequestXML", "team.xml");
        return Web.Post(page, form);
    }

    /// <summary>The owner invites the member by email; the member accepts with the invitation the mail carries.</summary>
    private static async Task<string> Join(Editor owner, Editor member, string projectID, string role = "editor")
    {
        var form = owner.Form(("projectID", projectID));
        form.Add(new StringContent($"<CollaborationRequest><Invitee email=\"{member.Email}\" role=\"{role}\"/></CollaborationRequest>"), "request", "request.xml");
        // A successful invitation answers with the same projectID.
        Assert.Equal(projectID, XElement.Parse(await Web.Post("UserProjectCollaborationRequest.aspx", form)).Element("projectID").Value);
        // Reads every message held by the local mail catcher and keeps the last one addressed to
        // the member, so an earlier mail to that member cannot be picked up.
        JsonElement mail = JsonDocument.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:1080/api/email")).RootElement.EnumerateArray()
            .Last(m => m.GetProperty("to")[0].GetProperty("address").GetString() == member.Email);
        // Takes the 36-character hex-and-dash ID after "invitation: "; if the mail has no such
        // line, the result is an empty string.
        return Regex.Match(mail.GetProperty("text").GetString(), "invitation: ([0-9a-f-]{36})").Groups[1].Value;
    }

    [Fact]
    public async Task SharedProjectIsShownWithItsPagesImages()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N");
        await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()));
        XElement shared = await Share(editor, clientID, Collateral, ("response", await Captcha()));
        // Result 0 means the share was stored. UserProjectSharedPK is then used as the version in
        // the share viewer.
        Assert.Equal("0", shared.Element("Result").Value);
        string pk = shared.Element("UserProjectSharedPK").Value;

        XElement view = XElement.Parse(await Web.Get($"Server/Mobile/GetShareXML.aspx?clientID={clientID}&version={pk}")).Element("SharedProject");
        // With no ratio in the collateral, the viewer reports ratio 1 and xmlVersion 3.
        Assert.Equal(("2", "Trip", "1", "3"), (view.Attribute("numPages").Value, view.Attribute("title").Value, view.Attribute("ratio").Value, view.Attribute("xmlVersion").Value));
        // Without a ratio, each page URL points at the local preview host under clientID/pk and
        // carries a query string.
        Assert.StartsWith($"http://127.0.0.1:4568/vellevan-webview/previews/{clientID}/{pk}/p1.jpg?", view.Element("pages").Elements("page").First().Attribute("url").Value);

        // This share has ratio="1.5" in place of the theme and gets a key of its own.
        string withRatio = (await Share(editor, clientID, Collateral.Replace("theme=\"sea\"", "ratio=\"1.5\""), ("response", await Captcha()))).Element("UserProjectSharedPK").Value;
        XElement page = XElement.Parse(await Web.Get($"Server/Mobile/GetShareXML.aspx?clientID={clientID}&version={withRatio}")).Element("SharedProject").Element("pages").Element("page");
        // With a ratio, the page URL is an exact S3 address with no query string, so the URL form
        // depends on the share's attributes.
        Assert.Equal($"https://s3.amazonaws.com/vellevan-webview/previews/{clientID}/{withRatio}/p1.jpg", page.Attribute("url").Value);
        // Leaving out the version gives result 2 instead of a SharedProject.
        Assert.Equal("2", Web.Result(await Web.Get($"Server/Mobile/GetShareXML.aspx?clientID={clientID}")));
    }

    [Fact]
    public async Task ShareNeedsCaptchaAndProjectWhileProofIsQueued()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N");
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()));
        string used = await Captcha();
        // Each share gets a new captcha token; the one in used is not posted again.
        Assert.Equal("0", (await Share(editor, clientID, Collateral, ("response", used))).Element("Result").Value);
        // A share with no captcha response is refused with 20.
        Assert.Equal("20", (await Share(editor, clientID, Collateral)).Element("Result").Value);
        // Empty collateral is refused with 23, even with a valid captcha.
        Assert.Equal("23", (await Share(editor, clientID, "", ("response", await Captcha()))).Element("Result").Value);
        // A client ID that has no uploaded project is refused with 34.
        Assert.Equal("34", (await Share(editor, Guid.NewGuid().ToString(), Collateral, ("response", await Captcha()))).Element("Result").Value);

        // A proof (proofType 1) needs no captcha. It names the server project and the pages to
        // render.
        XElement proof = await Share(editor, clientID, Collateral, ("proofType", "1"), ("pagesToRender", "1,2"), ("serverProjectID", projectID));
        // A proof succeeds but makes no share, so its shared key is 0.
        Assert.Equal(("0", "0"), (proof.Element("Result").Value, proof.Element("UserProjectSharedPK").Value));
        // The proof's pages are stored on a userprojectproofs row, joined to the project's render
        // job of type P.
        Assert.Equal("1,2", Db.Scalar("SELECT r.pagestorender FROM userprojectproofs r JOIN rendererjobs j USING (rendererjobpk) WHERE j.userprojectpk = $1 AND j.jobtype = 'P'", long.Parse(projectID)));
    }

    [Fact]
    public async Task SharesAreListedForTheAccount()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N");
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString()));
        await Share(editor, clientID, Collateral, ("response", await Captcha()));
        string last = (await Share(editor, clientID, Collateral, ("response", await Captcha()))).Element("UserProjectSharedPK").Value;

        XElement history = XElement.Parse(await Post("UserProjectShareHistory.aspx", editor));
        // Counting is filtered by clientID, so only the two shares made here are counted.
        Assert.Equal(2, history.Element("Shares").Elements("Share").Count(s => s.Attribute("clientID").Value == clientID));
        // A date range with no shares in it gives an empty Shares element, not an error.
        Assert.Empty(XElement.Parse(await Post("UserProjectShareHistory.aspx", editor, ("from", "2000-01-01"), ("to", "2001-01-01"))).Element("Shares").Elements());
        XElement project = XElement.Parse(await Post("ServerImport/UserProjectShareList.aspx", editor)).Element("SharedProjects").Element("Project");
        // The list gives one Project per shared project, with the key of its latest share and the
        // share count.
        Assert.Equal((projectID, last, "2"), (project.Attribute("projectID").Value, project.Attribute("sharePK").Value, project.Attribute("shares").Value));
        // A bad token gives result 6 on both listing pages.
        Assert.Equal("6", Web.Result(await Post("UserProjectShareHistory.aspx", new Editor { Token = "bad" })));
        Assert.Equal("6", Web.Result(await Post("ServerImport/UserProjectShareList.aspx", new Editor { Token = "bad" })));
    }

    [Fact]
    public async Task InviteeJoinsTeamThatOwnerEditsAndReduces()
    {
        Editor owner = await Editor.New(), member = await Editor.New(), other = await Editor.New();
        string projectID = await owner.Upload(Editor.ProjectXML(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
        string invitation = await Join(owner, member, projectID);
        // An account that was not invited gets 19 when it tries to use someone else's invitation.
        Assert.Equal("19", Web.Result(await Post("UserProjectAcceptCollaborationRequest.aspx", other, ("invitationID", invitation))));
        // The invitee's acceptance answers with the project it joined.
        Assert.Equal(projectID, XElement.Parse(await Post("UserProjectAcceptCollaborationRequest.aspx", member, ("invitationID", invitation))).Element("projectID").Value);
        // Accepting the same invitation a second time gives 34, so an invitation works only once.
        Assert.Equal("34", Web.Result(await Post("UserProjectAcceptCollaborationRequest.aspx", member, ("invitationID", invitation))));
        // A bad token gives 6 on both the accept page and the team page.
        Assert.Equal("6", Web.Result(await Post("UserProjectAcceptCollaborationRequest.aspx", new Editor { Token = "bad" }, ("invitationID", invitation))));
        Assert.Equal("6", Web.Result(await Post("UserProjectCollaborationTeam.aspx", new Editor { Token = "bad" }, ("projectID", projectID))));

        // A member, not only the owner, can read the team.
        XElement team = XElement.Parse(await Post("UserProjectCollaborationTeam.aspx", member, ("projectID", projectID))).Element("Team");
        Assert.Equal((owner.AccountID, member.AccountID, "editor"), (team.Element("Owner").Attribute("accountID").Value, team.Element("Member").Attribute("accountID").Value, team.Element("Member").Attribute("role").Value));
        string edit = $"<Team><Member accountID=\"{member.AccountID}\" role=\"viewer\"/></Team>";
        // A member cannot change roles (19), not even their own.
        Assert.Equal("19", Web.Result(await PostXML("UserProjectCollaborationTeamEdit.aspx", member, projectID, edit)));
        // The owner's edit, with the same XML, succeeds and sets the member to viewer.
        Assert.Equal("0", Web.Result(await PostXML("UserProjectCollaborationTeamEdit.aspx", owner, projectID, edit)));
        Assert.Equal("viewer", XElement.Parse(await Post("UserProjectCollaborationTeam.aspx", owner, ("projectID", projectID))).Element("Team").Element("Member").Attribute("role").Value);

        // Posting the same Team XML to the delete page removes the listed member.
        Assert.Equal("0", Web.Result(await PostXML("UserProjectCollaborationTeamDelete.aspx", owner, projectID, edit)));
        // The removed member can no longer read the team (19).
        Assert.Equal("19", Web.Result(await Post("UserProjectCollaborationTeam.aspx", member, ("projectID", projectID))));
        // Malformed XML is refused with 37.
        Assert.Equal("37", Web.Result(await PostXML("UserProjectCollaborationTeamDelete.aspx", owner, projectID, "<Team")));
        // An account that is not on the team cannot invite anyone, itself included (19).
        Assert.Equal("19", Web.Result(await PostXML("UserProjectCollaborationRequest.aspx", other, projectID, $"<R><I email=\"{other.Email}\"/></R>")));
    }

    [Fact]
    public async Task SectionIsHeldByOneMemberAtATime()
    {
        Editor owner = await Editor.New(), member = await Editor.New(), other = await Editor.New();
        string projectID = await owner.Upload(Editor.ProjectXML(Guid.NewGuid().ToString(), Guid.NewGuid().ToString()));
        // The member accepts the owner's invitation first, so two team members compete for the
        // section.
        await Post("UserProjectAcceptCollaborationRequest.aspx", member, ("invitationID", await Join(owner, member, projectID)));
        (string, string)[] section = { ("projectID", projectID), ("sectionID", Guid.NewGuid().ToString()) };

        // The first checkout of a section succeeds (0).
        Assert.Equal("0", Web.Result(await Post("UserProjectSectionCheckout.aspx", member, section)));
        // Another team member, even the owner, gets 20, and CheckedOutBy names the holder's email.
        XElement held = XElement.Parse(await Post("UserProjectSectionCheckout.aspx", owner, section));
        Assert.Equal(("20", member.Email), (held.Element("Result").Value, held.Element("CheckedOutBy").Value));
        // The checkout list shows who holds each section.
        Assert.Equal(member.Email, XElement.Parse(await Post("UserProjectSectionCheckoutList.aspx", owner, ("projectID", projectID))).Element("Sections").Element("Section").Attribute("checkedOutBy").Value);
        // Only the holder can check a section in; the owner's check-in gets 20.
        Assert.Equal("20", Web.Result(await Post("UserProjectSectionCheckin.aspx", owner, section)));
        // With overrideOwner, the owner takes the section from the member.
        Assert.Equal("0", Web.Result(await Post("UserProjectSectionCheckout.aspx", owner, section.Append(("overrideOwner", "1")).ToArray())));
        // The same override does not work for the member (20), so only the owner can take a
        // section over.
        Assert.Equal("20", Web.Result(await Post("UserProjectSectionCheckout.aspx", member, section.Append(("overrideOwner", "1")).ToArray())));
        // The owner, now the holder, checks the section in. The list is then empty for every
        // member.
        Assert.Equal("0", Web.Result(await Post("UserProjectSectionCheckin.aspx", owner, section)));
        Assert.Empty(XElement.Parse(await Post("UserProjectSectionCheckoutList.aspx", member, ("projectID", projectID))).Element("Sections").Elements());

        // An account that is not on the team gets 19.
        Assert.Equal("19", Web.Result(await Post("UserProjectSectionCheckout.aspx", other, section)));
        // Leaving out sectionID gives 3.
        Assert.Equal("3", Web.Result(await Post("UserProjectSectionCheckout.aspx", member, ("projectID", projectID))));
        // All three section pages answer 6 for a bad token.
        foreach (string page in new[] { "UserProjectSectionCheckout.aspx", "UserProjectSectionCheckin.aspx", "UserProjectSectionCheckoutList.aspx" })
            Assert.Equal("6", Web.Result(await Post(page, new Editor { Token = "bad" }, section)));
    }
}
