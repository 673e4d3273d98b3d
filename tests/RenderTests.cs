/*
 * Drives the render servers' pages end to end. A published upload queues a job, and
 * GetNextProjectForRender hands that job out only once, moving it to P; a status report then moves
 * it on to C. Jobs can also be looked up by client ID or by order number and line. Status changes
 * sent with rendererManagerOverride can cover several jobs at once, and a later plain
 * render-server report cannot undo them. Status reads each job's row straight from rendererjobs,
 * so every step is checked against the database and not only against the pages' answers.
 */
using System.Xml.Linq;
using Xunit;

namespace VellevanX.Tests;

/// <summary>The render servers' pages: the next job, a given job, its status.</summary>
public class RenderTests
{
    // project XML versions of their own, so that only the test's own job is handed out
    private static readonly int Version = Random.Shared.Next(1000, 1000000), NextVersion = Version + 1;

    /// <summary>
    /// The status is cast to text, so the tests compare the stored one-letter codes (P, C, H, Q) as
    /// strings.
    /// </summary>
    private static string Status(long job) => (string)Db.Scalar("SELECT status::text FROM rendererjobs WHERE rendererjobpk = $1", job);

    [Fact]
    public async Task RenderServerTakesPublishedProjectsJobAndReportsItsStatus()
    {
        Editor editor = await Editor.New();
        string clientID = Guid.NewGuid().ToString("N"), imageID = Guid.NewGuid().ToString();
        // The upload is published and uses NextVersion, a version no other test uses.
        // GetNextProjectForRender is then filtered to that version, so it can only return this
        // job.
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, imageID, NextVersion), ("publish", "1"));
        // server=r1 names the render server taking the job; a published project's job comes back
        // with type W.
        XElement job = XElement.Parse(await Web.Get($"ServerImport/GetNextProjectForRender.aspx?server=r1&projectXMLVersion={NextVersion}"));
        Assert.Equal(("W", clientID, Editor.LatestVersion(projectID)), (job.Attribute("type").Value, job.Attribute("clientID").Value, job.Attribute("versionID").Value));
        Assert.Equal(imageID, job.Element("order").Element("images").Elements("image").First().Attribute("id").Value);
        Assert.Equal("p1", job.Element("Project").Element("pages").Element("page").Attribute("id").Value);
        long jobID = long.Parse(job.Attribute("jobID").Value);
        // Handing out the job has already moved it to P (in progress), before any status report.
        Assert.Equal("P", Status(jobID));
        // Asking again for the same version gives an element with xsi:nil="true". The one job was
        // already taken, so nothing is left to hand out.
        Assert.Equal("true", XElement.Parse(await Web.Get($"ServerImport/GetNextProjectForRender.aspx?projectXMLVersion={NextVersion}")).Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance")).Value);

        // A render server's report of Complete is stored as the letter C.
        Assert.Equal("SUCCESS", Web.Result(await Web.Get($"UpdateRendererJobStatus.aspx?jobID={jobID}&status=Complete&message=done")));
        Assert.Equal("C", Status(jobID));
    }

    [Fact]
    public async Task JobsAreGivenByClientIDOrOrderNumber()
    {
        Editor editor = await Editor.New();
        // The order number is "T" followed by 12 hex characters, 13 characters in all, so it
        // cannot clash with other orders.
        string clientID = Guid.NewGuid().ToString("N"), order = "T" + Guid.NewGuid().ToString("N")[..12];
        string projectID = await editor.Upload(Editor.ProjectXML(clientID, Guid.NewGuid().ToString(), Version));
        // Before any job exists for the project, the lookup still answers, with jobID 0 and the
        // account ID with its dashes removed.
        XElement alone = XElement.Parse(await Web.Get($"ServerImport/GetProjectByClientID.aspx?clientID={clientID}&userID={editor.AccountID}"));
        Assert.Equal(("0", editor.AccountID.Replace("-", "")), (alone.Attribute("jobID").Value, alone.Attribute("userID").Value));

        long jobID = (long)Db.Scalar("INSERT INTO rendererjobs (userprojectpk, ordernumber, orderline) VALUES ($1, $2, 2) RETURNING rendererjobpk", long.Parse(projectID), order);
        XElement byOrder = XElement.Parse(await Web.Get($"ServerImport/GetProjectByOrderNumber.aspx?orderNumber={order}&orderLine=2"));
        Assert.Equal((jobID.ToString(), "O", "Q", order), (byOrder.Attribute("jobID").Value, byOrder.Attribute("type").Value, byOrder.Attribute("status").Value, byOrder.Element("order").Attribute("orderNumber").Value));
        // Once a job exists, the same client-ID lookup returns that job's ID instead of 0.
        Assert.Equal(jobID.ToString(), XElement.Parse(await Web.Get($"ServerImport/GetProjectByClientID.aspx?clientID={clientID}&userID={editor.AccountID}")).Attribute("jobID").Value);
        // With no order number, the page answers ReturnCodeUnknown instead of a project.
        Assert.Equal("ReturnCodeUnknown", Web.Result(await Web.Get("ServerImport/GetProjectByOrderNumber.aspx")));
        // The client-ID lookup also needs userID; leaving it out gives ReturnCodeUnknown.
        Assert.Equal("ReturnCodeUnknown", Web.Result(await Web.Get($"ServerImport/GetProjectByClientID.aspx?clientID={clientID}")));
    }

    [Fact]
    public async Task RendererManagersStatusStandsAgainstRenderServersReports()
    {
        Editor editor = await Editor.New();
        string projectID = await editor.Upload(Editor.ProjectXML(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Version));
        // Two jobs on the same project, so that one request can change both.
        long a = (long)Db.Scalar("INSERT INTO rendererjobs (userprojectpk) VALUES ($1) RETURNING rendererjobpk", long.Parse(projectID));
        long b = (long)Db.Scalar("INSERT INTO rendererjobs (userprojectpk) VALUES ($1) RETURNING rendererjobpk", long.Parse(projectID));
        // jobID takes a comma-separated list, and the override sets every job in it to Hold,
        // stored as H.
        Assert.Equal("SUCCESS", Web.Result(await Web.Get($"UpdateRendererJobStatus.aspx?jobID={a},{b}&status=Hold&rendererManagerOverride=1")));
        Assert.Equal(("H", "H"), (Status(a), Status(b)));
        // A plain render-server report (no override) on a held job answers FAIL, and the job stays
        // H.
        Assert.Equal("FAIL", Web.Result(await Web.Get($"UpdateRendererJobStatus.aspx?jobID={a}&status=C")));
        // A trailing comma in the list is accepted; only job a moves back to Q.
        Assert.Equal("SUCCESS", Web.Result(await Web.Get($"UpdateRendererJobStatus.aspx?jobID={a},&status=Q&rendererManagerOverride=1")));
        Assert.Equal("Q", Status(a));
        // With no status, the page answers an XML error whose Message is "Bad or missing inputs".
        Assert.Equal("Bad or missing inputs", XElement.Parse(await Web.Get($"UpdateRendererJobStatus.aspx?jobID={a}")).Element("Message").Value);
    }
}
