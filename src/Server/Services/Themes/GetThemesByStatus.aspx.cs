/*
 * Returns, as XML from DALThemes.GetThemesByStatus, the themes with a given status for a client
 * type and subtype. Argument errors are not caught on this page, so they surface as an ASP.NET
 * error instead of a ServiceResult.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using VellevanX.Core.DataAccessServices;
using System.Xml.Linq;

namespace Server.Services.Themes
{
    public partial class GetThemesByStatus : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                int clientTypeId = 0;
                int subTypeId = 0;
                string status = Request["status"];

                // The non-short-circuit & runs both TryParse calls, and the throw happens only
                // when both fail. If just one value parses, the other stays 0 and is passed on as
                // 0.
                if (!int.TryParse(Request["clientTypeId"], out clientTypeId) & !int.TryParse(Request["subTypeId"], out subTypeId))
                    throw new ArgumentException("A required argument is missing.", "subTypeId");
                if (string.IsNullOrEmpty(status))
                    throw new ArgumentException("A required argument is missing.", "status");

                // The three values go to the data layer in the order subtype, status, client type.
                XElement result = new DALThemes().GetThemesByStatus(subTypeId, status, clientTypeId);

                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(result.ToString());
                Response.End();
            }
        }

        #endregion
    }
}
