/*
 * Generates count new GUIDs, or one when count is absent, and returns them as a Guids list wrapped
 * by ReturnCodesHelper.BuildResultXML with SUCCESS.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using VellevanX.Core;
using System.Text;

namespace Server.Tools
{
    public partial class CreateGuid : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.IsPostBack)
            {
                var response = new StringBuilder("<Guids>");

                // int.Parse throws on non-numeric text. Zero or a negative count skips the loop
                // and yields an empty <Guids></Guids>.
                int count = Request["count"] != null ? int.Parse(Request["count"]) : 1;

                for (int i = 1; i <= count; i++)
                {
                    Guid g = Guid.NewGuid();
                    response.AppendFormat("<guid>{0}</guid>", g);
                }

                response.Append("</Guids>");


                Response.Clear();
                Response.ContentType = "text/xml";
                // Marks the response as last modified at the current server time.
                Response.Cache.SetLastModified(DateTime.Now);
                Response.Write(ReturnCodesHelper.BuildResultXML(ReturnCodes.SUCCESS, response.ToString()));
                Response.End();
            }
        }
    }
}
