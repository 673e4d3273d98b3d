using System;
using System.Collections.Generic;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.VO;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>User projects: their owners, images, thumbnails and ads.</summary>
    public partial class DALUserProject : DALBaseDataAccessService
    {
        /// <summary>
        /// Whether an account may work on a project (it owns it); then ownerID is the owner's id and projectGUID the
        /// project's client id.
        /// </summary>
        public bool GetUserProjectOwner(long projectID, string accountID, ref string ownerID, ref string projectGUID)
        {
            Guid account;
            if (!Guid.TryParse(accountID, out account))
            {
                return false;
            }
            Dictionary<string, object> row = Sql.Row("SELECT userid, clientid FROM userprojects WHERE userprojectpk = @projectID AND userid = CAST(@accountID AS uuid)",
                "@projectID", projectID, "@accountID", account.ToString());
            if (row == null)
            {
                return false;
            }
            ownerID = row["userid"].ToString();
            projectGUID = row["clientid"].ToString();
            return true;
        }

        /// <summary>The number of a project's images, without the server resources unless asked.</summary>
        public static int GetProjectImagesCount(ProjectImages images, bool withServerResources)
        {
            int count = 0;
            foreach (ProjectImagesImage image in images?.image ?? new ProjectImagesImage[0])
            {
                count += withServerResources || !image.isServerResource ? 1 : 0;
            }
            return count;
        }

        /// <summary>The user's cached images that the latest version of the user's project uses; null when there is no such project.</summary>
        public List<TotalImage> GetUserProjectImages(Guid projectID, Guid userID)
        {
            List<TotalImage> images = new List<TotalImage>();
            bool any = false;
            Sql.Each("SELECT * FROM vellevanx.getuserprojectimages(CAST(@p AS uuid), CAST(@u AS uuid))", reader =>
            {
                any = true;
                if (reader.IsDBNull(0))
                {
                    return;
                }
                images.Add(new TotalImage
                {
                    ClientID = reader.GetString(0), FilePath = reader["filepath"] as string, LargePath = reader["largepath"] as string,
                    PreviewPath = reader["previewpath"] as string, ThumbnailPath = reader["thumbnailpath"] as string, FileHash = reader["filehash"] as string,
                    Quality = reader["quality"] as int? ?? 0, FileSize = reader["filesize"] as int? ?? 0, Updated = (DateTime)reader["updated"]
                });
            }, "@p", projectID.ToString(), "@u", userID.ToString());
            return any ? images : null;
        }

        /// <summary>The key of a project's thumbnail in the public images bucket.</summary>
        public static string GetProjectPageThumbnailPath(string clientIDN, Guid projectGUID, string ownerID, bool isSC)
        {
            return "projects/" + ownerID.Replace("-", "") + "/" + projectGUID.ToString("N") + "/" + (isSC ? "sc_" : "") + clientIDN + ".jpg";
        }

        /// <summary>Records the thumbnail (bucket/key) of a project, one for the editor and one for SC uploads.</summary>
        public void UpdateUserProjectThumbnail(long projectID, string path, bool isSC)
        {
            Sql.Scalar("SELECT vellevanx.updateuserprojectthumbnail(@a, @b, @c)", "@a", projectID, "@b", isSC, "@c", path);
        }

        /// <summary>Exports the submitted ads of an account's project; NO_EDIT_ON_PROJECT when the account doesn't own it.</summary>
        public void ExportProjectAds(long projectID, string accountID, out ReturnCodes returnCode)
        {
            Guid account;
            returnCode = Guid.TryParse(accountID, out account) && (int)Sql.Scalar("SELECT vellevanx.exportprojectads(@a, CAST(@b AS uuid))", "@a", projectID, "@b", account.ToString()) >= 0
                ? ReturnCodes.OK : ReturnCodes.NO_EDIT_ON_PROJECT;
        }
    }
}
