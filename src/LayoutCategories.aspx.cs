/*
 * Serves all layout categories as XML for one language and caches them in
 * ServerDataCache.AppValues under a key built from a fixed id and lang. Each request compares the
 * cached timestamp with the refreshTime app setting in minutes. A stale or missing entry is
 * reloaded from DALLayout, and both the data and the timestamp are stored.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using VellevanX.Core.DataAccessServices;
using Core.Helpers;

public class LayoutCategories : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            // The id is fixed to "All", so each language has exactly one cache entry.
            string id = "All";

            String lang = Request["lang"];

            int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

            // A missing timestamp becomes DateTime.MinValue, so the first request for a language
            // loads from the database.
            DateTime cacheTimeStamp = ServerDataCache.Instance.AppValues[GetLayoutCategoryTimestampKey(id, lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetLayoutCategoryTimestampKey(id, lang)] : DateTime.MinValue;
            TimeSpan ts = DateTime.Now.Subtract(cacheTimeStamp);

            String xmlData = null;

            if (ts.TotalMinutes > refreshTime)
            {
                // A null lang is requested as "en", but the cache key still uses null, so the two
                // are cached separately.
                xmlData = new DALLayout().GetAvailableLayoutCategoriesXML(lang != null ? lang : "en", -1, true);

                ServerDataCache.Instance.AppValues[GetLayoutCategoryKey(id, lang)] = xmlData;
                ServerDataCache.Instance.AppValues[GetLayoutCategoryTimestampKey(id, lang)] = DateTime.Now;
            }
			else
			{
				xmlData = (string)ServerDataCache.Instance.AppValues[GetLayoutCategoryKey(id, lang)];
			}

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[GetLayoutCategoryTimestampKey(id, lang)]);
            Response.Write(xmlData);
            Response.End();
        }
    }

    private String GetLayoutCategoryTimestampKey(String id, String lang)
    {
        return this.GetLayoutCategoryKey(id, lang) + "_timestamp";
    }

    private String GetLayoutCategoryKey(String id, String lang)
    {
        // Example: lang "de" gives "layoutCategories_All_de", and its timestamp key is
        // "layoutCategories_All_de_timestamp".
        return "layoutCategories_" + id + "_" + lang;
    }
}
