using System;
using System.Collections.Generic;
using System.Data.SqlClient;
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
            using (SqlConnection conn = DBConn())
            using (SqlCommand command = new SqlCommand("SELECT userid, clientid FROM userprojects WHERE userprojectpk = @projectID AND userid = CAST(@accountID AS uuid)", conn))
            {
                command.Parameters.AddWithValue("@projectID", projectID);
                command.Parameters.AddWithValue("@accountID", account.ToString());
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return false;
                    }
                    ownerID = reader.GetGuid(0).ToString();
                    projectGUID = reader.GetGuid(1).ToString();
                    return true;
                }
            }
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
            using (SqlConnection conn = DBConn())
            using (SqlCommand command = new SqlCommand("SELECT * FROM vellevanx.getuserprojectimages(CAST(@p AS uuid), CAST(@u AS uuid))", conn))
            {
                command.Parameters.AddWithValue("@p", projectID.ToString());
                command.Parameters.AddWithValue("@u", userID.ToString());
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    List<TotalImage> images = new List<TotalImage>();
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0))
                        {
                            continue;
                        }
                        images.Add(new TotalImage
                        {
                            ClientID = reader.GetString(0), FilePath = reader["filepath"] as string, LargePath = reader["largepath"] as string,
                            PreviewPath = reader["previewpath"] as string, ThumbnailPath = reader["thumbnailpath"] as string, FileHash = reader["filehash"] as string,
                            Quality = reader["quality"] as int? ?? 0, FileSize = reader["filesize"] as int? ?? 0, Updated = (DateTime)reader["updated"]
                        });
                    }
                    return images.Count == 0 && !reader.HasRows ? null : images;
                }
            }
        }

        /// <summary>The key of a project's thumbnail in the public images bucket.</summary>
        public static string GetProjectPageThumbnailPath(string clientIDN, Guid projectGUID, string ownerID, bool isSC)
        {
            return "projects/" + ownerID.Replace("-", "") + "/" + projectGUID.ToString("N") + "/" + (isSC ? "sc_" : "") + clientIDN + ".jpg";
        }

        /// <summary>Records the thumbnail (bucket/key) of a project, one for the editor and one for SC uploads.</summary>
        public void UpdateUserProjectThumbnail(long projectID, string path, bool isSC)
        {
            QueryValue("SELECT vellevanx.updateuserprojectthumbnail(@a, @b, @c)", projectID, isSC, path);
        }

        /// <summary>Exports the submitted ads of an account's project; NO_EDIT_ON_PROJECT when the account doesn't own it.</summary>
        public void ExportProjectAds(long projectID, string accountID, out ReturnCodes returnCode)
        {
            Guid account;
            returnCode = Guid.TryParse(accountID, out account) && (int)QueryValue("SELECT vellevanx.exportprojectads(@a, CAST(@b AS uuid))", projectID, account.ToString()) >= 0
                ? ReturnCodes.OK : ReturnCodes.NO_EDIT_ON_PROJECT;
        }

        /// <summary>The first column of the first row of a query with parameters @a, @b, @c; null when none.</summary>
        private object QueryValue(string sql, params object[] values)
        {
            using (SqlConnection conn = DBConn())
            using (SqlCommand command = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@" + (char)('a' + i), values[i]);
                }
                object value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }
    }
}
