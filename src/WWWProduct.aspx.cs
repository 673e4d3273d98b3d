/*
 * Serves the list of available products as XML for a language, with a per-language cache in
 * ServerDataCache.AppValues. The XML and a timestamp are stored under keys derived from the
 * language. The database is queried again only when the stored timestamp is older than the
 * configured refreshTime in minutes. Postbacks get an empty response.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Core.Helpers;

using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;

public class WWWProduct : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (IsPostBack)
        {
            Response.Clear();
            Response.End();
            return;
        }

        //the time in minutes until we get products from the database instead
        //of pulling directly from cache.
        int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

        // A missing or empty lang falls back to "en", which also decides the cache keys used
        // below.
        var lang = Request["lang"];
        if (string.IsNullOrEmpty(lang))
        {
            lang = "en";
        }

        //keep a datetime and a string representation of products
        var timeStamp = ServerDataCache.Instance.AppValues[GetProductTimestampKey(lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetProductTimestampKey(lang)] : DateTime.MinValue;
        //if we haven't created the products.xml string or we are out of our refresh window...
        //lets get a fresh copy of products.xml
        string xmlValue;        
        // With refreshTime 10 and a timestamp 11 minutes old, 11 > 10, so the products are
        // reloaded. A missing timestamp counts as MinValue, so the first request for a language
        // always loads from the database.
        if (DateTime.Now.Subtract(timeStamp).TotalMinutes > refreshTime)
        {
            xmlValue = new DALProduct().GetAvailableWWWProductsXML(lang ?? "en");
            ServerDataCache.Instance.AppValues[GetProductKey(lang)] = xmlValue;
            // The XML is stored before its timestamp, so a stored timestamp always has a matching
            // XML entry.
            ServerDataCache.Instance.AppValues[GetProductTimestampKey(lang)] = DateTime.Now;
        }
        else
        {
            xmlValue = (string)ServerDataCache.Instance.AppValues[GetProductKey(lang)];
        }
        
        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Cache.SetLastModified(DateTime.Now);
        Response.Write(xmlValue);
        Response.End();
    }

    /// <summary>
    /// For "en" this gives "products_en_timestamp".
    /// </summary>
    string GetProductTimestampKey(string lang)
    {
        return string.Format("{0}_timestamp", GetProductKey(lang));
    }

    /// <summary>
    /// For "en" this gives "products_en".
    /// </summary>
    string GetProductKey(string lang)
    {
        return string.Format("products_{0}", lang);
    }
}
