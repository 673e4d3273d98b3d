using System;
using System.Web;

namespace VellevanX.Core
{
    public static class InstallationHelper
    {
        /// <summary>Whether the request names the client's installation: installationID is a GUID other than the empty one.</summary>
        public static bool ValidateInstallation(HttpRequest request)
        {
            Guid installationID;
            return Guid.TryParse(request.Params["installationID"], out installationID) && installationID != Guid.Empty;
        }
    }
}
