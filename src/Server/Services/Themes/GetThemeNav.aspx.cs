/*
 * Returns the theme navigation XML for a language and an id, taken from DALThemeNav, and
 * gzip-compresses the response when the client accepts gzip. PublishThemes requests this page to
 * build the file it uploads.
 */
using System;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Core.Helpers;
using VellevanX.Core.DataAccessServices;

namespace Server.Services.Themes
{
    public partial class GetThemeNav : System.Web.UI.Page
    {
        #region Event Handlers

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                string id = Request["id"];
                string lang = Request["lang"];
                
                // Counts are never requested here; showCount is always false.
                bool showCount = false;
                string allString = Request["all"];
                // Only the exact value "1" turns on all; any other value, including "true", leaves
                // it false.
                bool all = !string.IsNullOrEmpty(allString) && allString == "1";

                String result = null;
                if (string.IsNullOrEmpty(lang))
                {
                    lang = "en";
                }

                result = new DALThemeNav().GetAvailableMDSThemesNavXML(lang, id, showCount, all);
                    
                Response.Clear();
                Response.ContentType = "text/xml";
                if (CompressHelper.IsGZipSupported(HttpContext.Current.Request.Headers["Accept-Encoding"]))
                {
                    // The filter wraps the output, so everything written after this point is
                    // compressed; the header tells the client to decode it.
                    Response.Filter = new GZipStream(Response.Filter, CompressionMode.Compress);
                    Response.AppendHeader("Content-Encoding", "gzip");
                }
                Response.Write(result);

                Response.End();
            }
        }

        #endregion
    }
}
