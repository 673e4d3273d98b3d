/*
 * Returns available shipping options as XML for a product key, a country and an optional state,
 * with the language defaulting to "en". Postbacks get an empty response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using VellevanX.Core;
using VellevanX.Core.Schemas;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;

public class WWWShipping : System.Web.UI.Page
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

        var languageISO6391 = Request["lang"];
        if (languageISO6391 == null || languageISO6391 == string.Empty)
        {
            languageISO6391 = "en";
        }

        var requestedPK = Request["p"];
        var countryISOAlpha2 = Request["c"];
        var state = Request["s"];

        if (requestedPK == null || requestedPK == string.Empty ||
            countryISOAlpha2 == null || countryISOAlpha2 == string.Empty)
        {
            // Without both a product key (p) and a country (c), the method returns without writing
            // any shipping XML.
            return;
        }

        if (state == null || state == string.Empty)
        {
            // A missing state is passed on as "*".
            state = "*";
        }
        var clientXML = new DALShipping().GetAvailableWWWShippingXML(languageISO6391, requestedPK, countryISOAlpha2, state);

        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Cache.SetLastModified(DateTime.Now);
        Response.Write(clientXML);
        Response.End();
    }
}
