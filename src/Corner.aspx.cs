/*
 * Writes the corner XML held in ServerDataCache straight to the response as text/xml on the first
 * GET, with Last-Modified set to the time of the request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Core.Helpers;

public class Corner : System.Web.UI.Page
{
	protected void Page_Load(object sender, EventArgs e)
    {
		if (!IsPostBack)
        {
			String xmlData = ServerDataCache.Instance.CornersXML;

			Response.Clear();
			Response.ContentType = "text/xml";
			Response.Cache.SetLastModified(DateTime.Now);
			Response.Write(xmlData);
			Response.End();
		}
    }
}
