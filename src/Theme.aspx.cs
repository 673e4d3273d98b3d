/*
 * Serves the available themes as XML for an ID, ThemeID and lang, and caches each result in
 * ServerDataCache.AppValues. The cache key combines ID and ThemeID, with ThemeID defaulting to
 * "*". A missing or stale entry, older than the refreshTime app setting in minutes, is reloaded
 * from DALThemes, and the data and its timestamp are stored together.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using Core.Helpers;

public class Theme : System.Web.UI.Page
{
	protected void Page_Load(object sender, EventArgs e)
    {
		if (!IsPostBack)
        {
			String id = Request["ID"];

			String lang = Request["lang"];

			String accountOID = (String)Session["AccountOID"];

            // A missing or empty ThemeID becomes "*", which is passed to DALThemes and put into
            // the cache key.
            String themeID = Request["ThemeID"] != null && Request["ThemeID"] != String.Empty ? Request["ThemeID"] : "*";

            int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

            // Example: ID "5", ThemeID "*" and lang "en" give key "themes_5_*_en". A null ID gives
            // "themes__*_en", and a null lang gives "themes_5_*_".
            DateTime cacheTimeStamp = ServerDataCache.Instance.AppValues[GetThemeTimestampKey(id + "_" + themeID, lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetThemeTimestampKey(id + "_" + themeID, lang)] : DateTime.MinValue;

            String xmlData = null;

            TimeSpan ts = DateTime.Now.Subtract(cacheTimeStamp);

            if (ts.TotalMinutes > refreshTime)
            {
                // A null lang is requested as "en", while the cache key keeps the raw lang.
                xmlData = new DALThemes().GetAvailableThemesXML(lang ?? "en", id, themeID);

                ServerDataCache.Instance.AppValues[GetThemeKey(id + "_" + themeID, lang)] = xmlData;
                ServerDataCache.Instance.AppValues[GetThemeTimestampKey(id + "_" + themeID, lang)] = DateTime.Now;
            }
            else
            {
                xmlData = (String)ServerDataCache.Instance.AppValues[GetThemeKey(id + "_" + themeID, lang)];
            }
            
            Response.Clear();
            Response.ContentType = "text/xml";
            // Last-Modified is the request time here, not the time the cached XML was fetched.
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(xmlData);
            Response.End();
        }
    }

    private String GetThemeTimestampKey(String id, String lang)
    {
        return this.GetThemeKey(id, lang) + "_timestamp";
    }

    private String GetThemeKey(String id, String lang)
    {
        return "themes_" + id + "_" + lang;
    }
}
