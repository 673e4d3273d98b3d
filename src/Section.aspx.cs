/*
 * Returns the sections XML for an ID and language, using ServerDataCache as a time-based cache.
 * Each (id, lang) pair has two keys, one for the XML and one for the time it was stored, both
 * built by GetSectionKey. When the stored time is older than the configured refreshTime, the XML
 * is fetched again from DALSection and both keys are overwritten.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using System.Configuration;
using Core.Helpers;

public class Section : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            //Check GET
            var id = (Request["ID"] != null && Request["ID"] != string.Empty) ? Int32.Parse(Request["ID"]) : -1;
            var lang = Request["lang"];

            var refreshTime = Int32.Parse(ConfigurationManager.AppSettings["refreshTime"]);
            var cachedTime = (ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)] != null)
                                 ? (DateTime)ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)]
                                 : DateTime.MinValue;
            // With no timestamp, MinValue makes the span huge, so the first request always
            // fetches. Example: refreshTime 10 and a stored time of 12:00 give the cached XML at
            // 12:05 and a new fetch at 12:11.
            var span = DateTime.Now.Subtract(cachedTime);

            string returnXML;
            if (span.TotalMinutes > refreshTime)
            {
                // A null lang queries "en", but the keys use the raw lang, so id 5 with no lang is
                // cached under "sections_5_", apart from "sections_5_en".
                returnXML = new DALSection().GetAvailableSectionsXML(lang ?? "en", id);

                ServerDataCache.Instance.AppValues[GetSectionKey(id, lang)] = returnXML;
                ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)] = DateTime.Now;
            }
            else returnXML = (string)ServerDataCache.Instance.AppValues[GetSectionKey(id, lang)];

            Response.Clear();
            Response.ContentType = "text/xml";
            // Last-Modified is the time the cached XML was stored, not the time of this request.
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[GetSectionTimestampKey(id, lang)]);
            Response.Write(returnXML);
            Response.End();
        }
    }

    private string GetSectionTimestampKey(int id, string lang)
    {
        return GetSectionKey(id, lang) + "_timestamp";
    }

    private string GetSectionKey(int id, string lang)
    {
        return "sections_" + id.ToString() + "_" + lang;
    }
}
