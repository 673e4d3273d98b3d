/*
 * Returns the layouts for an MDS type as XML, passing the integer type and an "all" flag to
 * DALLayout and writing its result as the response.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;

public class MDSTypeLayouts : System.Web.UI.Page
{
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            //Check GET
            string type = Request["type"];
            string all = Request["all"];
            String returnXML = null;

            // Only "1" selects all layouts; any other value, or a missing one, becomes "false"
            // before Boolean.Parse.
            if (all == "1") all = "true";
            else all = "false";

            DALLayout dalLayout = new DALLayout();
            // The type parameter must be an integer string for Int32.Parse.
            returnXML = dalLayout.GetMDSTypeLayoutsXML(
                    Int32.Parse(type),
                    Boolean.Parse(all));

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(returnXML);
            Response.End();
        }
    }
}
