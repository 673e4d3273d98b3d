using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.Utility;
using Published = VellevanX.Core.Schemas.PublishedUserProject.PublishedUserProject;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// User projects: their uploaded versions, the published version (kept in the web cache folder once read),
    /// their check against the images the server holds, recovery, finalization and exports.
    /// </summary>
    public partial class DALUserProject : DALBaseDataAccessService
    {
        /// <summary>Keeps an upload that failed in the cache folder; answers the file's path.</summary>
        public static string SaveFailedUserProject(string xml)
        {
            string folder = Path.Combine(Pilot.Access["globalCacheDirectory"], "FailedUploads");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml ?? string.Empty);
            return file;
        }

        /// <summary>The account that owns a project, when the account given may work on it; null otherwise.</summary>
        public string GetUserProjectOwner(long projectID, string accountID)
        {
            return Sql.Scalar("VellevanX.GetUserProjectOwner", "@projectPK", projectID, "@accountID", accountID) as string;
        }

        /// <summary>Removes a project's published copy from the web cache; false when it can't be removed.</summary>
        public bool PurgeCachedProject(string owner, string clientID)
        {
            try
            {
                File.Delete(WebCacheFile(owner, clientID));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>Stores the project as the owner's new version; with autoPublish, publishes that version.</summary>
        public void CommitUserProject(Project project, bool accessAnyWhere, bool advisorRole, bool autoPublish, string owner, string installationID,
            out long userProjectPK, out ReturnCodes returnCode)
        {
            DataRow version = Commit(project, accessAnyWhere, advisorRole, owner, installationID, false);
            userProjectPK = (long)version["userprojectpk"];
            returnCode = ReturnCodes.Success;
            if (autoPublish)
            {
                PublishUserProject(owner, project.id, installationID, ((Guid)version["versionid"]).ToString("N"), out returnCode, true, true, false);
            }
        }

        /// <summary>The latest version of the owner's project and its number; ProjectNotFound when there is none.</summary>
        public Project GetUserProjectXML(string owner, string clientID, ref int projectVersion, ref ReturnCodes returnCode)
        {
            DataTable rows = Sql.Table("VellevanX.GetUserProjectXML", "@userID", owner, "@clientID", clientID);
            if (rows.Rows.Count == 0)
            {
                returnCode = ReturnCodes.ProjectNotFound;
                return null;
            }
            projectVersion = (int)rows.Rows[0]["versionnumber"];
            returnCode = ReturnCodes.Success;
            return XMLValidator.FromXML<Project>((string)rows.Rows[0]["projectxml"]);
        }

        /// <summary>
        /// Lists the user images a project uses that the server does not hold, as
        /// &lt;MissingAssets&gt;&lt;ClientID&gt;..&lt;/ClientID&gt;&lt;/MissingAssets&gt;: with useNewMethod from the stored version
        /// in one query, otherwise image by image from the project given.
        /// </summary>
        public bool CheckUserProject(string owner, Project project, int projectVersion, bool useNewMethod, ref string missingAssetClientIds, ref ReturnCodes returnCode)
        {
            IEnumerable<string> missing = useNewMethod
                ? Sql.Table("VellevanX.GetMissingProjectAssets", "@userID", owner, "@clientID", project.id, "@versionNumber", projectVersion)
                    .Rows.Cast<DataRow>().Select(row => (string)row[0])
                : (project.images == null ? new ProjectImagesImage[0] : project.images.image)
                    .Where(image => !image.isServerResource && !(bool)Sql.Scalar("VellevanX.IsUserImageRegistered", "@clientID", image.id))
                    .Select(image => image.id);
            missingAssetClientIds = new XElement("MissingAssets", missing.Select(id => new XElement("ClientID", id))).ToString(SaveOptions.DisableFormatting);
            returnCode = ReturnCodes.Success;
            return true;
        }

        /// <summary>The account's projects: userprojectpk, clientid, name, versions, modified.</summary>
        public DataTable GetUserProjects(AccountToken accountToken, out ReturnCodes returnCode)
        {
            DataTable projects = Sql.Table("VellevanX.GetUserProjects", "@userID", accountToken.token.accountID);
            returnCode = ReturnCodes.Success;
            return projects;
        }

        /// <summary>A user's project by its client id; null when there is none.</summary>
        public UserProject GetUserProject(Guid projectID, Guid userID)
        {
            DataTable rows = Sql.Table("VellevanX.GetUserProject", "@clientID", projectID.ToString(), "@userID", userID.ToString());
            if (rows.Rows.Count == 0)
            {
                return null;
            }
            DataRow row = rows.Rows[0];
            return new UserProject
            {
                UserProjectPK = (long)row["userprojectpk"], ClientID = (Guid)row["clientid"], UserID = (Guid)row["userid"], Name = (string)row["name"],
                ProductType = (int)row["producttype"], ProductSubTypePK = (int)row["productsubtypepk"], ProjectXMLVersion = (int)row["projectxmlversion"],
                Versions = (long)row["versions"], Created = (DateTime)row["created"], Modified = (DateTime)row["modified"]
            };
        }

        /// <summary>
        /// Publishes a version of the account's project (queueRender: queue its web preview's render; replacePublished:
        /// over another published version, else Locked; finalize: mark the project final).
        /// </summary>
        public void PublishUserProject(string accountID, string clientID, string installationID, string versionID, out ReturnCodes returnCode,
            bool queueRender, bool replacePublished, bool finalize)
        {
            returnCode = (ReturnCodes)(int)Sql.Scalar("VellevanX.PublishUserProject", "@userID", accountID, "@clientID", clientID,
                "@installationID", NullIfEmpty(installationID), "@versionID", versionID, "@queueRender", queueRender,
                "@replacePublished", replacePublished, "@finalize", finalize);
            if (returnCode == ReturnCodes.Success)
            {
                PurgeCachedProject(accountID, clientID);
            }
        }

        public void UnPublishUserProject(string accountID, string clientID, string installationID, out ReturnCodes returnCode)
        {
            returnCode = (ReturnCodes)(int)Sql.Scalar("VellevanX.UnPublishUserProject", "@userID", accountID, "@clientID", clientID);
        }

        /// <summary>The account's published projects of one project XML version: &lt;PublishedProjects&gt;&lt;Project .../&gt;...</summary>
        public string UserProjectPublishList(string accountID, int projectVersion, out ReturnCodes returnCode)
        {
            DataTable rows = Sql.Table("VellevanX.GetPublishedProjects", "@userID", accountID, "@projectXMLVersion", projectVersion);
            returnCode = ReturnCodes.Success;
            return new XElement("PublishedProjects", rows.Rows.Cast<DataRow>().Select(row => new XElement("Project",
                new XAttribute("projectID", row["userprojectpk"]), new XAttribute("clientID", ((Guid)row["clientid"]).ToString("N")),
                new XAttribute("versionID", ((Guid)row["versionid"]).ToString("N")), new XAttribute("versionNumber", row["versionnumber"]),
                new XAttribute("name", row["name"]), new XAttribute("published", (DateTime)row["published"]))))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The published version of the account's project (when versionID is given, only if it is that one; when projectID
        /// is given, only if it is that project). The client holding clientVersionID already gets it without the project.
        /// </summary>
        public Published GetPublishedProject(string accountID, string clientID, long projectID, string versionID, string clientVersionID)
        {
            string cacheFile = versionID == null ? WebCacheFile(accountID, clientID) : null;
            Published published = cacheFile != null && File.Exists(cacheFile) ? XMLValidator.FromXML<Published>(File.ReadAllText(cacheFile)) : null;
            if (published == null)
            {
                DataTable rows = Sql.Table("VellevanX.GetPublishedProjects", "@userID", accountID, "@clientID", clientID, "@versionID", versionID);
                if (rows.Rows.Count == 0)
                {
                    return null;
                }
                published = ToPublished(rows.Rows[0]);
                if (cacheFile != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                    File.WriteAllText(cacheFile, ToXML(published));
                }
            }
            if (projectID > 0 && published.projectID != projectID)
            {
                return null;
            }
            published.upToDate = published.versionID == clientVersionID;
            if (published.upToDate)
            {
                published.Project = null;
            }
            return published;
        }

        /// <summary>Stores the project a client saved when it crashed as the account's new version; null when it is no project.</summary>
        public Published RecoverCrashedProject(string accountID, string xmlContent)
        {
            Project project;
            try
            {
                project = XMLValidator.FromXML<Project>(xmlContent, false);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            DataRow version = Commit(project, false, false, accountID, null, true);
            return new Published
            {
                projectID = (long)version["userprojectpk"], clientID = new Guid(project.id).ToString("N"), versionID = ((Guid)version["versionid"]).ToString("N"),
                versionNumber = (int)version["versionnumber"], name = project.name, projectXMLVersion = project.version, Project = project
            };
        }

        public void WhiteLabelFinalization(long projectPK, string accountID, out ReturnCodes returnCode)
        {
            returnCode = (ReturnCodes)(int)Sql.Scalar("VellevanX.WhiteLabelFinalization", "@projectPK", projectPK, "@userID", accountID);
        }

        /// <summary>
        /// Exports the latest version of the account's project to PSPA: the project goes to the PSPA export bucket and
        /// each recipient (a comma list) is mailed a link to it. ProjectNotFound when the project is not the account's.
        /// </summary>
        public void ExportPSPA(long projectPK, string accountID, string recipients, out ReturnCodes returnCode)
        {
            DataTable rows = Sql.Table("VellevanX.ExportPSPA", "@projectPK", projectPK, "@userID", accountID, "@recipients", recipients);
            if (rows.Rows.Count == 0)
            {
                returnCode = ReturnCodes.ProjectNotFound;
                return;
            }
            DataRow row = rows.Rows[0];
            string key = "pspa/" + ((Guid)row["clientid"]).ToString("N") + "/" + row["pspaexportpk"] + ".xml";
            S3Helper s3 = new S3Helper(Pilot.Access["PSPAExportBucket"], false, null, null, null);
            s3.CopyStreamToS3(new MemoryStream(Encoding.UTF8.GetBytes((string)row["projectxml"])), key, 3, 1, false,
                new NameValueCollection { { "Content-Type", "text/xml" } });
            string url = s3.GetSignedURL(key, false, 7 * 24 * 60);
            using (SmtpClient smtp = new SmtpClient())
            {
                foreach (string recipient in (recipients ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    smtp.Send(new MailMessage(Pilot.Access["PSPAExportEmail"], recipient.Trim(), "Yearbook export for PSPA",
                        "A yearbook was exported for PSPA. It can be downloaded for seven days at:\n" + url));
                }
            }
            returnCode = ReturnCodes.Success;
        }

        private static DataRow Commit(Project project, bool accessAnyWhere, bool advisorRole, string owner, string installationID, bool recovered)
        {
            return Sql.Table("VellevanX.CommitUserProject", "@userID", owner, "@clientID", project.id, "@installationID", NullIfEmpty(installationID),
                "@name", project.name, "@productType", project.type, "@style", project.style, "@projectXMLVersion", project.version,
                "@accessAnyWhere", accessAnyWhere, "@advisorRole", advisorRole, "@projectXML", ToXML(project), "@recovered", recovered).Rows[0];
        }

        private static Published ToPublished(DataRow row)
        {
            return new Published
            {
                projectID = (long)row["userprojectpk"], clientID = ((Guid)row["clientid"]).ToString("N"), versionID = ((Guid)row["versionid"]).ToString("N"),
                versionNumber = (int)row["versionnumber"], name = (string)row["name"], projectXMLVersion = (int)row["projectxmlversion"],
                published = (DateTime)row["published"], publishedSpecified = true, Project = XMLValidator.FromXML<Project>((string)row["projectxml"])
            };
        }

        private static string WebCacheFile(string owner, string clientID)
        {
            return Path.Combine(Pilot.Access["globalCacheDirectory"], "WebCache", new Guid(owner).ToString("N"), new Guid(clientID).ToString("N") + ".xml");
        }

        private static object NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>An object's XML, without declaration and namespace attributes.</summary>
        internal static string ToXML(object value)
        {
            StringBuilder xml = new StringBuilder();
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            }
            return xml.ToString();
        }
    }
}
