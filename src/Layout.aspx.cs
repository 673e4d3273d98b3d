/*
 * Serves the available layouts as XML for a TYPE, ID and lang query value, and caches each result
 * in ServerDataCache.AppValues. Page_Load builds a data key and a matching timestamp key through
 * GetLayoutKey and GetLayoutTimestampKey. If the stored timestamp is missing or older than the
 * refreshTime app setting in minutes, it reloads from DALLayout and stores both keys; otherwise it
 * reuses the cached string. Last-Modified reports when the cached XML was fetched.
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

public class Layout : System.Web.UI.Page
{
	protected void Page_Load(object sender, EventArgs e)
    {
		if (!IsPostBack)
        {
			String id = Request["ID"];

            // A missing ID or TYPE becomes empty, so GetLayoutKey leaves that segment out of the
            // key.
            if (id == null) { id = String.Empty; }

            String type = Request["TYPE"];

            if (type == null) { type = String.Empty; }

            String lang = Request["lang"];

            int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

            // A missing timestamp counts as DateTime.MinValue, which makes the elapsed time far
            // larger than any usual refreshTime and forces a load.
            DateTime cacheTimeStamp = ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id, lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id, lang)] : DateTime.MinValue;
            TimeSpan ts = DateTime.Now.Subtract(cacheTimeStamp);

            String xmlData = null;

            if (ts.TotalMinutes > refreshTime)
            {
                // A null lang is sent to the data layer as "en", but the cache key keeps the raw
                // value.
                xmlData = new DALLayout().GetAvailableLayoutsXML(lang != null ? lang : "en", type, id, true);

                ServerDataCache.Instance.AppValues[GetLayoutKey(type, id, lang)] = xmlData;
                ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id, lang)] = DateTime.Now;
            }
            else
            {
                xmlData = (String)ServerDataCache.Instance.AppValues[GetLayoutKey(type, id, lang)];
            }
   
            Response.Clear();
            Response.ContentType = "text/xml";
            // The timestamp key is read back after the branch; the refresh branch has just written
            // it, and the reuse branch only runs when it was present.
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id, lang)]);
            Response.Write(xmlData);
            Response.End();
        }
    }

    private String GetLayoutTimestampKey(String type, String id, String lang)
    {
        return this.GetLayoutKey(type, id, lang) + "_timestamp";
    }

    private String GetLayoutKey(String type, String id, String lang)
    {
        // Example: type "A", empty id and lang "fr" give "layouts_A_fr", while a null lang leaves
        // a trailing underscore, as in "layouts_A_".
        string key = "layouts";
        if (type != String.Empty) { key += "_" + type; }
        if (id != String.Empty) { key += "_" + id; }

        return key + "_" + lang;
    }
}
