/*
 * Serves the available products as XML and caches the string in ServerDataCache.AppValues under a
 * key made from the ID and lang query values. Only ID "1" (also used when ID is missing or empty)
 * goes through the cached XML path. That path reloads from DALProduct when the timestamp is
 * missing or older than the refreshTime app setting in minutes. A postback gets an empty, ended
 * response.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using Core.Helpers;

public class Product : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

	protected void Page_Load(object sender, EventArgs e)
    {
		// If new page being displayed (not just a post back by this page)
	    if (!IsPostBack)
	    {
            // Get parameters from form
	        String id = Request["ID"];

	        // A missing or empty ID falls back to "1", the only value the XML branch below
	        // handles.
	        if (String.IsNullOrEmpty(id))
	        {
	            id = "1";
	        }

	        String lang = Request["lang"];

	        String accountOID = (String)Session["AccountOID"];

	        int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

	        // The timestamp is read for any id, but it is only used inside the id "1" branch.
	        DateTime cacheTimeStamp = ServerDataCache.Instance.AppValues[GetProductTimestampKey(id, lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetProductTimestampKey(id, lang)] : DateTime.MinValue;

	        // Other ids write no XML on the first load and leave normal page rendering to go on.
	        if (id != null && id == "1")
            {
                String xmlData = null;

	            TimeSpan ts = DateTime.Now.Subtract(cacheTimeStamp);

	            if (ts.TotalMinutes > refreshTime)
	            {
	                // A null lang is requested as "en", but the cache key keeps the null, so
	                // "products_1_" and "products_1_en" are cached separately.
	                xmlData = new DALProduct().GetAvailableProductsXML(lang ?? "en");

	                ServerDataCache.Instance.AppValues[GetProductKey(id, lang)] = xmlData;
	                ServerDataCache.Instance.AppValues[GetProductTimestampKey(id, lang)] = DateTime.Now;
	            }
	            else
	            {
	                xmlData = (String)ServerDataCache.Instance.AppValues[GetProductKey(id, lang)];
	            }

	            Response.Clear();
	            Response.ContentType = "text/xml";
	            Response.Cache.SetLastModified(DateTime.Now);
	            Response.Write(xmlData);
	            Response.End();
	        }
	    }
	    else
	    {
            // A postback clears whatever was buffered and ends the response, so the client
            // receives an empty body.
            Response.Clear();
            Response.End();
        }
    }

    private String GetProductTimestampKey(String id, String lang)
    {
        return this.GetProductKey(id, lang) + "_timestamp";
    }

    private String GetProductKey(String id, String lang)
    {
        // Example: id "1" and lang "en" give "products_1_en", and its timestamp key is
        // "products_1_en_timestamp".
        return "products_" + id + "_" + lang;
    }
}
