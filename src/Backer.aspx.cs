/*
 * Serves the cached list of all backers as XML on a first, non-postback request, and rebuilds the
 * cache first when the doForceRefresh parameter parses as true. Any failure while refreshing or
 * reading the cache is logged and answered with a Failed result XML that carries the earliest
 * possible Last-Modified time.
 */
using System;
using Core.Helpers;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;

public class Backer : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (IsPostBack) return;

        // A missing or non-boolean value makes TryParse fail, which leaves refresh false, so the
        // cached XML is served as is.
        bool.TryParse(Request["doForceRefresh"], out bool refresh);
        try
        {
            if (refresh)
                ServerDataCache.Instance.AllBackers_ForceRefresh();

            var xmlContent = ServerDataCache.Instance.AllBackersClientXml;
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.Now);
            Response.Write(xmlContent);
        }
        catch (Exception ex)
        {
            SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified(DateTime.MinValue);
            Response.Write(ReturnCodesHelper.BuildResultXML(ReturnCodes.Failed));
        }
        Response.End();
    }
}
