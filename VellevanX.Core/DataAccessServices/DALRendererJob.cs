using System;
using System.Data;
using System.Linq;
using VellevanX.Core.Schemas;
using VellevanX.Core.Schemas.RendererJob;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>The render jobs: the render servers take them, read them and report their status.</summary>
    public partial class DALRendererJob : DALBaseDataAccessService
    {
        /// <summary>Hands the oldest queued job (of projects of that XML version; 0: any) to a render server; null when none.</summary>
        public RendererJob GetNextJobXML(string server, int projectXMLVersion, long processID)
        {
            return ToJob(Sql.Table("VellevanX.GetNextRendererJob", "@server", server, "@projectXMLVersion", projectXMLVersion, "@processID", processID), true);
        }

        /// <summary>The latest job of a user's project, or the project alone (job 0) when it has none.</summary>
        public RendererJob GetJobXMLByClientID(Guid userID, Guid clientID, bool includeProject)
        {
            return ToJob(Sql.Table("VellevanX.GetRendererJobByClientID", "@userID", userID.ToString(), "@clientID", clientID.ToString()), includeProject);
        }

        public RendererJob GetJobXMLByOrderNumber(string orderNumber, int orderLine, bool includeProject)
        {
            return ToJob(Sql.Table("VellevanX.GetRendererJobByOrderNumber", "@orderNumber", orderNumber, "@orderLine", orderLine), includeProject);
        }

        /// <summary>
        /// Records the jobs' new status; answers how many took it. A status the renderer manager set
        /// (rendererManagerOverride "1") stands against later reports unless they override too, or force.
        /// </summary>
        public int UpdateRenderJobStatus(string[] jobIDs, char status, string message, string rendererManagerOverride, bool force)
        {
            return Sql.Exec("VellevanX.UpdateRendererJobStatus", "@jobIDs", string.Join(",", jobIDs.Where(id => id != "").Select(long.Parse)),
                "@status", status.ToString(), "@message", message, "@override", rendererManagerOverride == "1", "@force", force);
        }

        public int UpdateRenderJobStatus(long jobID, char status, string message, string rendererManagerOverride, bool force)
        {
            return UpdateRenderJobStatus(new[] { jobID.ToString() }, status, message, rendererManagerOverride, force);
        }

        private static RendererJob ToJob(DataTable rows, bool includeProject)
        {
            if (rows.Rows.Count == 0)
            {
                return null;
            }
            DataRow row = rows.Rows[0];
            Project project = XMLValidator.FromXML<Project>((string)row["projectxml"]);
            return new RendererJob
            {
                jobID = row["rendererjobpk"] as long? ?? 0, type = row["jobtype"] as string, status = row["status"] as string,
                userID = ((Guid)row["userid"]).ToString("N"), clientID = ((Guid)row["clientid"]).ToString("N"), versionID = ((Guid)row["versionid"]).ToString("N"),
                projectXMLVersion = (int)row["projectxmlversion"],
                order = new RendererJobOrder
                {
                    orderNumber = row["ordernumber"] as string, orderLine = row["orderline"] as int? ?? 0,
                    images = (project.images == null ? new ProjectImagesImage[0] : project.images.image)
                        .Select(image => new RendererJobImage { id = image.id, isServerResource = image.isServerResource, path = image.path }).ToArray()
                },
                Project = includeProject ? project : null
            };
        }
    }
}
