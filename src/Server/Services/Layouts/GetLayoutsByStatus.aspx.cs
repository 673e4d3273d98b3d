/*
 * Returns every layout row that matches a client type and a status as one Layouts XML document.
 * Both parameters are required, and a non-numeric clientTypeId or an empty status throws instead
 * of producing an XML error. Each row's stored layout XML gets its type, status and client type as
 * attributes, plus a ratio when a matching product subtype exists, before it is appended under
 * Layouts.
 */
using System;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;

namespace Server.Services.Layouts
{
    public partial class GetLayoutsByStatus : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.IsPostBack)
            {
                int clientTypeId = 0;

                string status = Request["status"];

                if (!int.TryParse(Request["clientTypeId"], out clientTypeId)) throw new ArgumentException("A required argument is missing.", "clientTypeId");
                if (String.IsNullOrEmpty(status)) throw new ArgumentException("A required argument is missing.", "status");

                // Only the first character is compared, so status=ABC matches rows whose status is
                // 'A'.
                char statusChar = status[0];

                var context = VellevanXDataContext.GetInstance();
                XElement response = new XElement("Layouts");
                foreach (var layout in context.MDSLayouts.Where(m => (m.clientTypeId == clientTypeId && m.status == statusChar)))
                {
                    // The subtype is matched on productTypePK equal to layout.type and the same
                    // client type. FirstOrDefault takes the first of several matches and gives
                    // null when none exist, in which case no ratio is written.
                    var productSubType = context.ProductSubTypes.FirstOrDefault(m => (m.productTypePK == layout.type && m.clientTypeID == layout.clientTypeId));
                    var layoutXml = layout.layoutXml;
                    // XElement.Add throws if layoutXml already has an attribute with one of these
                    // names, which would abort the whole response.
                    layoutXml.Add(new XAttribute("type", layout.type),
                                  new XAttribute("status", layout.status),
                                  new XAttribute("clientTypeId", layout.clientTypeId));
                    if (productSubType != null) layoutXml.Add(new XAttribute("ratio", productSubType.ratio));
                    response.Add(layoutXml);
                }
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(response.ToString());
                Response.End();
            }
        }
    }
}
