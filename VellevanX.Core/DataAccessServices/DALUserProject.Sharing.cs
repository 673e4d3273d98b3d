using System;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Xml;
using System.Xml.Linq;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas;
using VellevanX.Core.Schemas.RendererProject;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// Shares of projects, proofs, the collaboration team (invitations, members) and the sections its members check
    /// out. Projects are named by their pk here; an account may work on a project it owns or whose team it is on.
    /// </summary>
    public partial class DALUserProject
    {
        /// <summary>Shares the latest version of the account's project with what the share shows (a UserProjectCollateral).</summary>
        public void ShareUserProject(string accountID, string clientID, string xml, out ReturnCodes returnCode, out long userProjectSharedPK)
        {
            object pk = Sql.Scalar("VellevanX.ShareUserProject", "@userID", accountID, "@clientID", clientID, "@shareXML", xml);
            userProjectSharedPK = pk as long? ?? 0;
            returnCode = pk is long ? ReturnCodes.Success : ReturnCodes.ProjectNotFound;
        }

        /// <summary>Queues a proof render of a project the account may work on (projectID, or its own clientID when none).</summary>
        public void RequestUserProjectProof(long projectID, string accountID, string clientID, string xml, string pagesToRender, ProofType proofType, out ReturnCodes returnCode)
        {
            object job = Sql.Scalar("VellevanX.RequestUserProjectProof", "@projectPK", projectID, "@accountID", accountID, "@clientID", clientID,
                "@proofXML", xml, "@pagesToRender", pagesToRender, "@proofType", (int)proofType);
            returnCode = job is long ? ReturnCodes.Success : ReturnCodes.ProjectNotFound;
        }

        /// <summary>The account's shares made between two times: &lt;Shares&gt;&lt;Share .../&gt;...</summary>
        public string ShareUserProjectHistory(string accountID, DateTime from, DateTime to, out ReturnCodes returnCode)
        {
            DataTable rows = Sql.Table("VellevanX.GetUserProjectShareHistory", "@userID", accountID,
                "@fromDate", from == DateTime.MinValue ? null : (object)from, "@toDate", to == DateTime.MaxValue ? null : (object)to);
            returnCode = ReturnCodes.Success;
            return Fragment("Shares", rows, row => new XElement("Share", new XAttribute("sharePK", row["userprojectsharedpk"]),
                new XAttribute("projectID", row["userprojectpk"]), new XAttribute("clientID", ((Guid)row["clientid"]).ToString("N")),
                new XAttribute("name", row["name"]), new XAttribute("versionNumber", row["versionnumber"]), new XAttribute("created", (DateTime)row["created"])));
        }

        /// <summary>The account's shared projects with their latest share: &lt;SharedProjects&gt;&lt;Project .../&gt;...</summary>
        public string UserProjectShareList(string accountID, ref ReturnCodes returnCode)
        {
            DataTable rows = Sql.Table("VellevanX.GetUserProjectShareList", "@userID", accountID);
            returnCode = ReturnCodes.Success;
            return Fragment("SharedProjects", rows, row => new XElement("Project", new XAttribute("projectID", row["userprojectpk"]),
                new XAttribute("clientID", ((Guid)row["clientid"]).ToString("N")), new XAttribute("name", row["name"]),
                new XAttribute("sharePK", row["userprojectsharedpk"]), new XAttribute("shares", row["shares"]), new XAttribute("lastShared", (DateTime)row["created"])));
        }

        /// <summary>What a share of the project shows; with validate, only when it is a UserProjectCollateral to the letter.</summary>
        public UserProjectCollateral GetUserProjectRendererXML(string clientID, long sharePK, out ReturnCodes returnCode, bool validate)
        {
            DataRow share = Share(sharePK, clientID);
            returnCode = share == null ? ReturnCodes.ProjectNotFound : ReturnCodes.Success;
            try
            {
                return share == null ? null : XMLValidator.FromXML<UserProjectCollateral>((string)share["sharexml"], validate);
            }
            catch (InvalidOperationException)
            {
                returnCode = ReturnCodes.Failed;
                return null;
            }
        }

        /// <summary>The older way: what the project's latest share shows, read from the project it shared (one preview file a page).</summary>
        public UserProjectCollateral GetOldUserProjectRendererXML(string clientID, out ReturnCodes returnCode)
        {
            DataRow share = Share(null, clientID);
            returnCode = share == null ? ReturnCodes.ProjectNotFound : ReturnCodes.Success;
            if (share == null)
            {
                return null;
            }
            Project project = XMLValidator.FromXML<Project>((string)share["projectxml"]);
            ProjectPagesPage[] pages = project.pages == null ? new ProjectPagesPage[0] : project.pages.page;
            return new UserProjectCollateral
            {
                numPages = pages.Length, title = project.name, style = project.style.ToString(), subtype = project.type.ToString(), cover = project.cover,
                items = new UserProjectCollateralItems { filename = pages.Select(page => page.id + ".jpg").ToArray() }
            };
        }

        /// <summary>Where a project's page previews are in the web view bucket: previews/{clientID}[/{share}].</summary>
        public string GetProjectPreviewPath(string clientID, long sharePK, bool ofShare)
        {
            return GetOldProjectPreviewPath(clientID) + (ofShare ? "/" + sharePK : string.Empty);
        }

        public string GetOldProjectPreviewPath(string clientID)
        {
            return "previews/" + new Guid(clientID).ToString("N");
        }

        /// <summary>The page ratio of the shared project's product; -1 when there is none.</summary>
        public double GetUserProjectSharedAspectRatio(long sharePK)
        {
            DataRow share = Share(sharePK, null);
            return share == null || share["ratio"] is DBNull ? -1 : (double)share["ratio"];
        }

        public UserProjectShared GetUserProjectShared(long userProjectSharedPK, out ReturnCodes returnCode)
        {
            DataRow share = Share(userProjectSharedPK, null);
            returnCode = share == null ? ReturnCodes.ProjectNotFound : ReturnCodes.Success;
            return share == null ? null : new UserProjectShared { ClientID = (Guid)share["clientid"], UserID = (Guid)share["userid"] };
        }

        /// <summary>
        /// The owner invites people to the project's team: requestXML holds elements with an email (and a role); each
        /// invitee is mailed the invitation's id. shareProjectID: the project.
        /// </summary>
        public void UserProjectCollaborationRequest(string accountID, long projectID, string installationID, string requestXML, ref long shareProjectID, ref ReturnCodes returnCode)
        {
            XElement[] invitees = Members(requestXML, "email");
            if (invitees == null || invitees.Length == 0)
            {
                returnCode = ReturnCodes.BadCollaborationRequestXML;
                return;
            }
            DataTable invitations = Sql.Table("VellevanX.UserCollaborationRequest", "@accountID", accountID, "@projectPK", projectID, "@installationID", installationID,
                "@emails", string.Join(",", invitees.Select(i => ((string)i.Attribute("email")).Trim())),
                "@roles", string.Join(",", invitees.Select(i => (string)i.Attribute("role") ?? "member")));
            if (invitations.Rows.Count == 0)
            {
                returnCode = ReturnCodes.NO_EDIT_ON_PROJECT;
                return;
            }
            using (SmtpClient smtp = new SmtpClient())
            {
                foreach (DataRow invitation in invitations.Rows)
                {
                    smtp.Send(new MailMessage(Pilot.Access["CollaborationEmail"], (string)invitation["email"], "You are invited to work on \"" + invitation["name"] + "\"",
                        "You are invited to work on the project \"" + invitation["name"] + "\". Your invitation: " + invitation["invitationid"]));
                }
            }
            shareProjectID = projectID;
            returnCode = ReturnCodes.SUCCESS;
        }

        /// <summary>The account invited (by its email) joins the team; projectID: the project it joined.</summary>
        public void UserProjectAcceptCollaborationRequest(string accountID, string invitationID, string installationID, ref long projectID, ref ReturnCodes returnCode)
        {
            DataRow accepted = Sql.Table("VellevanX.AcceptCollaborationRequest", "@accountID", accountID, "@invitationID", invitationID).Rows[0];
            returnCode = (ReturnCodes)(int)accepted["result"];
            if (returnCode == ReturnCodes.SUCCESS)
            {
                projectID = (long)accepted["projectpk"];
            }
        }

        /// <summary>The whole reply: the team (&lt;Owner/&gt;, &lt;Member/&gt;s, open &lt;Invitation/&gt;s), or NO_EDIT_ON_PROJECT.</summary>
        public string UserProjectCollaborationTeam(string accountID, long projectID, string installationID)
        {
            DataTable rows = Sql.Table("VellevanX.GetCollaborationTeam", "@accountID", accountID, "@projectPK", projectID);
            if (rows.Rows.Count == 0)
            {
                return ReturnCodesHelper.BuildResultXML(ReturnCodes.NO_EDIT_ON_PROJECT);
            }
            XElement team = new XElement("Team", new XAttribute("projectID", projectID), rows.Rows.Cast<DataRow>().Select(row => new XElement((string)row["kind"],
                new XAttribute((string)row["kind"] == "Invitation" ? "id" : "accountID", row["id"]), new XAttribute("email", row["email"]),
                row["firstname"] is DBNull ? null : new XAttribute("firstName", row["firstname"]), row["lastname"] is DBNull ? null : new XAttribute("lastName", row["lastname"]),
                new XAttribute("role", row["role"]))));
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, team.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>The owner changes members' roles: xml holds elements with an accountID and a role.</summary>
        public void UserProjectCollaborationTeamEdit(string accountID, long projectID, string installationID, string xml, ref ReturnCodes returnCode)
        {
            returnCode = EditTeam(accountID, projectID, Members(xml, "accountID"), false);
        }

        /// <summary>The owner takes members off the team: xml holds elements with their accountID.</summary>
        public void UserProjectCollaborationTeamDelete(string accountID, long projectID, string installationID, string xml, out ReturnCodes returnCode)
        {
            returnCode = EditTeam(accountID, projectID, Members(xml, "accountID"), true);
        }

        /// <summary>Checks a section out for the account; when another member holds it, who and since when.</summary>
        public void UserProjectSectionCheckout(string accountID, long projectID, string installationID, string sectionID, bool overrideOwner,
            ref string checkedOutBy, ref string checkedOutSince, ref ReturnCodes returnCode)
        {
            DataRow result = Section(accountID, projectID, installationID, sectionID, overrideOwner, true);
            returnCode = (ReturnCodes)(int)result["result"];
            if (returnCode == ReturnCodes.PROJECT_ALREADY_CHECKEDOUT_TO_ANOTHER)
            {
                checkedOutBy = (string)result["checkedoutby"];
                checkedOutSince = ((DateTime)result["checkedoutsince"]).ToString("s");
            }
        }

        public void UserProjectSectionCheckin(string accountID, long projectID, string installationID, string sectionID, ref ReturnCodes returnCode, bool overrideOwner)
        {
            returnCode = (ReturnCodes)(int)Section(accountID, projectID, installationID, sectionID, overrideOwner, false)["result"];
        }

        /// <summary>The whole reply: the project's checked-out sections, or NO_EDIT_ON_PROJECT.</summary>
        public string UserProjectSectionCheckoutList(string accountID, long projectID, string installationID)
        {
            if (GetUserProjectOwner(projectID, accountID) == null)
            {
                return ReturnCodesHelper.BuildResultXML(ReturnCodes.NO_EDIT_ON_PROJECT);
            }
            DataTable rows = Sql.Table("VellevanX.GetSectionCheckouts", "@accountID", accountID, "@projectPK", projectID);
            return ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, Fragment("Sections", rows, row => new XElement("Section",
                new XAttribute("id", ((Guid)row["sectionid"]).ToString("N")), new XAttribute("accountID", row["accountid"]),
                new XAttribute("checkedOutBy", row["email"]), new XAttribute("since", ((DateTime)row["since"]).ToString("s")),
                new XAttribute("installationID", row["installationid"] is DBNull ? "" : ((Guid)row["installationid"]).ToString("N")))));
        }

        private DataRow Section(string accountID, long projectID, string installationID, string sectionID, bool overrideOwner, bool checkout)
        {
            return Sql.Table("VellevanX.UserSectionCheckout", "@accountID", accountID, "@projectPK", projectID, "@installationID", installationID,
                "@sectionID", sectionID, "@overrideOwner", overrideOwner, "@checkout", checkout).Rows[0];
        }

        private static ReturnCodes EditTeam(string accountID, long projectID, XElement[] members, bool remove)
        {
            if (members == null)
            {
                return ReturnCodes.BadCollaborationRequestXML;
            }
            return (ReturnCodes)(int)Sql.Scalar("VellevanX.EditCollaborationTeam", "@accountID", accountID, "@projectPK", projectID,
                "@accountIDs", string.Join(",", members.Select(m => Guid.Parse((string)m.Attribute("accountID")).ToString())),
                "@roles", string.Join(",", members.Select(m => (string)m.Attribute("role") ?? "member")), "@remove", remove);
        }

        /// <summary>The elements of a posted XML that carry the attribute; null when it is no XML.</summary>
        private static XElement[] Members(string xml, string attribute)
        {
            try
            {
                return XElement.Parse(xml).DescendantsAndSelf().Where(e => e.Attribute(attribute) != null).ToArray();
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static DataRow Share(long? sharePK, string clientID)
        {
            DataTable rows = Sql.Table("VellevanX.GetUserProjectShare", "@userProjectSharedPK", sharePK, "@clientID", clientID);
            return rows.Rows.Count == 0 ? null : rows.Rows[0];
        }

        private static string Fragment(string name, DataTable rows, Func<DataRow, XElement> item)
        {
            return new XElement(name, rows.Rows.Cast<DataRow>().Select(item)).ToString(SaveOptions.DisableFormatting);
        }
    }
}
