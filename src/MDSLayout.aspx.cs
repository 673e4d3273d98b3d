/*
 * Returns the available MDS layouts as XML for an optional ID, image type and language, passing
 * the request straight to DALLayout and writing its result as the response.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;

public class MDSLayout : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            //Check GET
            string id = Request["ID"];
            if (id == null) id = String.Empty;
            string imageType = Request["TYPE"];
            if (imageType == null) imageType = String.Empty;
            string lang = Request["lang"];

            String returnXML = null;

            DALLayout dalLayout = new DALLayout();
            // A missing ID or TYPE becomes an empty string and a missing lang becomes "en"; the
            // final argument is always true here.
            returnXML = dalLayout.GetAvailableMDSLayoutsXML(lang != null ? lang : "en", imageType, id, true);

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(returnXML);
            Response.End();
        }
    }
}
