/*
 * Code-behind for a page whose form holds a thumbnail image and a style selector; Page_Load does
 * nothing, so the controls render as the markup defines them.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Server.Web
{
    /// <summary>
    /// Summary description for BookOptions.
    /// </summary>
    public class BookOptions : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.HtmlControls.HtmlImage imageThumbnail;
        protected System.Web.UI.HtmlControls.HtmlSelect ddlStyle;

        protected void Page_Load(object sender, System.EventArgs e)
        {
        }
    }
}
