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
			String id0 = Request["ID"];

            if (id0 == null) { id0 = String.Empty; }

            String type = Request["TYPE"];

            if (type == null) { type = String.Empty; }

            String lang = Request["lang"];

            int refreshTime = int.Parse(ConfigurationManager.AppSettings["refreshTime"]);

            DateTime cacheTimeStamp = ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id0, lang)] != null ? (DateTime)ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id0, lang)] : DateTime.MinValue;
            TimeSpan ts = DateTime.Now.Subtract(cacheTimeStamp);

            String xmlData = null;

            if (ts.TotalMinutes > refreshTime)
            {
                xmlData = new DALLayout().GetAvailableLayoutsXML(lang != null ? lang : "en", type, id0, true);

                ServerDataCache.Instance.AppValues[GetLayoutKey(type, id0, lang)] = xmlData;
                ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id0, lang)] = DateTime.Now;
            }
            else
            {
                xmlData = (String)ServerDataCache.Instance.AppValues[GetLayoutKey(type, id0, lang)];
            }
   
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Cache.SetLastModified((DateTime)ServerDataCache.Instance.AppValues[GetLayoutTimestampKey(type, id0, lang)]);
            Response.Write(xmlData);
            Response.End();
        }
    }

    private String GetLayoutTimestampKey(String id0, String id1, String lang)
    {
        return this.GetLayoutKey(id0, id1, lang) + "_timestamp";
    }

    private String GetLayoutKey(String id0, String id1, String lang)
    {
        string key = "layouts";
        if (id0 != String.Empty) { key += "_" + id0; }
        if (id1 != String.Empty) { key += "_" + id1; }

        return key + "_" + lang;
    }
}
