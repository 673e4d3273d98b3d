/*
 * Serves theme navigation XML for an ID and lang, with an optional doIncludeBGDetails flag, and
 * caches each result in ServerDataCache.AppValues. The cache key uses only ID and lang. An entry
 * older than the refreshTime app setting in minutes, or never stored, is reloaded from DALThemeNav
 * together with its timestamp.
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

public class ThemeNav : System.Web.UI.Page
{
	protected void Page_Load(object sender, EventArgs e)
    {
		if (!IsPostBack)
        {
			String id = Request["ID"];

			String lang = Request["lang"];

			String accountOID = (String)Session["AccountOID"];

            bool doIncludeBGDetails = false;

            // TryParse leaves the flag false when the parameter is missing or is not
            // "true"/"false" (case-insensitive).
            bool.TryParse(Request["doIncludeBGDetails"], out doIncludeBGDetails);


            int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

            // The key does not include doIncludeBGDetails, so requests with either flag value
            // share one cache entry, filled by whichever request refreshed it.
            DateTime cacheTimeStamp = ServerDataCache.Instance.AppValues[GetThemeNavTimestampKey(id, lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetThemeNavTimestampKey(id, lang)] : DateTime.MinValue;


            String xmlData = null;

            TimeSpan ts = DateTime.Now.Subtract(cacheTimeStamp);

            if (ts.TotalMinutes > refreshTime)
            {
                // A null lang is requested as "en", but the key keeps null, so "themenav_5_" and
                // "themenav_5_en" are separate entries.
                xmlData = new DALThemeNav().GetAvailableThemesNavXML(lang ?? "en", id, doIncludeBGDetails);

                ServerDataCache.Instance.AppValues[GetThemeNavKey(id, lang)] = xmlData;
                ServerDataCache.Instance.AppValues[GetThemeNavTimestampKey(id, lang)] = DateTime.Now;
            }
            else
            {
                xmlData = (String)ServerDataCache.Instance.AppValues[GetThemeNavKey(id, lang)];
            }
            
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(xmlData);
            Response.End();
        }
    }

    private String GetThemeNavTimestampKey(String id, String lang)
    {
        return this.GetThemeNavKey(id, lang) + "_timestamp";
    }

    private String GetThemeNavKey(String id, String lang)
    {
        // Example: id "5" and lang "fr" give "themenav_5_fr".
        return "themenav_" + id + "_" + lang;
    }
}
