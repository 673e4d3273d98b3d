/*
 * Returns the layout categories available for a product type as XML, always in the "en" language.
 * When clientTypeID is absent, -1 stands for no client type. A non-numeric clientTypeID makes
 * int.Parse throw, which produces a FAIL result and a warning log entry naming the value.
 */
using System;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using VellevanX.Core;

public partial class GetLayoutCategories : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string resultXML = null;

        string clientTypeID = Request.QueryString["clientTypeID"];

        DALLayout dalLayout = new DALLayout();

        try
        {
            if (String.IsNullOrEmpty(clientTypeID))
            {
                // -1 is passed when no type is given; the third argument is true in both calls.
                resultXML = dalLayout.GetAvailableLayoutCategoriesXML("en", -1, true);
            }
            else
            {
                resultXML = dalLayout.GetAvailableLayoutCategoriesXML("en", int.Parse(clientTypeID), true);
            }
        }
        catch (Exception ex)
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAIL);
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "Error getting layout categories for product type " + clientTypeID + ".", ex, System.Diagnostics.EventLogEntryType.Warning);
        }

        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Write(resultXML);
        Response.End();
    }
}
