using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VellevanX.Core.Utility
{
    /// <summary>
    /// The project-cache service (Pilot projectCacheURL): it keeps the open projects of the editors and applies the
    /// changesets the server sends it (POST projects/{id}/changesets), answering the project's new state as JSON.
    /// </summary>
    public static class ProjectCache
    {
        public static object GetChangesetAddImage(string clientID, string filename, int width, int height, string dateTaken, string dateLastModified, string tags, string kind)
        {
            return new { type = "AddImage", clientID, filename, width, height, dateTaken, dateLastModified, tags, kind };
        }

        public static object GetChangesetUpdatePersonPhoto(string portraitID, string portraitImageID)
        {
            return new { type = "UpdatePersonPhoto", portraitID, imageID = portraitImageID };
        }

        public static object GetChangesetAddImageRef(string clientID, string sectionID, string nodeID)
        {
            return new { type = "AddImageRef", clientID, sectionID, nodeID };
        }

        public static object GetChangesetAddPrintPage(string clientID)
        {
            return new { type = "AddPrintPage", clientID };
        }

        public static object GetChangesetUpdatePageThumb(string clientID, string imageURL)
        {
            return new { type = "UpdatePageThumb", clientID, url = imageURL };
        }

        /// <summary>Sends changesets of a project, with the editor's token when it has one; answers the service's JSON.</summary>
        public static async Task<string> SendChangesets(long projectID, object[] changesets, string token = null)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return await client.UploadStringTaskAsync(Pilot.Access["projectCacheURL"] + "projects/" + projectID + "/changesets",
                    JsonConvert.SerializeObject(new { token, changesets }));
            }
        }
    }
}
