/*
 * Returns the theme backgrounds XML for an ID and language with the same time-based cache in
 * ServerDataCache. The XML and the time it was stored live under two keys built by
 * GetThemeBackgroundsKey. Once the entry is older than refreshTime minutes, it is fetched again
 * from DALThemeBackgrounds.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using Core.Helpers;
using System.Configuration;

public class ThemeBackgrounds : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            //Check GET
            string id = Request["ID"];
            string lang = Request["lang"];

            int refreshTime = Int32.Parse(ConfigurationManager.AppSettings["refreshTime"]);

            DateTime cachedTime =
                (ServerDataCache.Instance.AppValues[GetThemeBackgroundsTimestampKey(id, lang)] != null)
                ? (DateTime)ServerDataCache.Instance.AppValues[GetThemeBackgroundsTimestampKey(id, lang)]
                : DateTime.MinValue;
            string returnXML = null;
            TimeSpan span = DateTime.Now.Subtract(cachedTime);
            // A missing timestamp gives MinValue and a huge span, so the first request for a key
            // always fetches.
            if (span.TotalMinutes > refreshTime)
            {
                // Only the query defaults a null lang to "en"; the keys keep the raw values.
                returnXML =
                    new DALThemeBackgrounds().GetAvailableThemesBackgroundsXML(lang ?? "en", id);
                ServerDataCache.Instance.AppValues[GetThemeBackgroundsKey(id, lang)] = returnXML;
                ServerDataCache.Instance.AppValues[GetThemeBackgroundsTimestampKey(id, lang)] = DateTime.Now;
            }
            else
            {
                returnXML = (string)ServerDataCache.Instance.AppValues[GetThemeBackgroundsKey(id, lang)];
            }   
        
            Response.Clear();
            Response.ContentType = "text/xml";
            // Last-Modified is the current time on every response, including those served from the
            // cache.
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(returnXML);            
            Response.End();
        }
    }

    private string GetThemeBackgroundsTimestampKey(string id, string lang)
    {
        return GetThemeBackgroundsKey(id, lang) + "_timestamp";
    }
    
    private string GetThemeBackgroundsKey(string id, string lang)
    {
        // Null parts concatenate as empty strings: a null id with lang "fr" gives
        // "themeBackgrounds__fr".
        return "themeBackgrounds_" + id + "_" + lang;
    }
}
