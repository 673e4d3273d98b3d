/*
 * Publishes one layout type version by passing type and version to LayoutHelper.Publish, then
 * reports the outcome as ServiceResult XML. Result 0 means the files were published. Any
 * exception, including a missing argument, becomes Result -1 with the exception message.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Linq;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using VellevanX.Core.Helpers;
using VellevanX.Core.DataAccessServices;

namespace Server.Services.Layouts
{
    public partial class PublishLayouts : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.IsPostBack)
            {
                XElement response = new XElement("ServiceResult");
                var type = Request["type"];
                var version = Request["version"];

                try
                {
                    if (String.IsNullOrEmpty(type)) throw new ArgumentException("A required argument is missing.", "type");
                    if (String.IsNullOrEmpty(version)) throw new ArgumentException("A required argument is missing.", "version");
                    // The literal PublishLayouts must match this page's name in the request URL,
                    // because Publish swaps it for TypeLayouts to fetch the XML it uploads.
                    LayoutHelper.Publish(Request, "PublishLayouts", type, version);
                    response.Add(new XElement("Result", 0));
                }
                catch (Exception ex)
                {
                    response.Add(new XElement("Result", -1));
                    response.Add(new XElement("Message", ex.Message));
                }
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(response);
                Response.End();
            }
        }
    }
}
