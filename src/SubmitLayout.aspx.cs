/*
 * Stores a new page layout that arrives as an uploaded XML file. It requires a token, a
 * clientTypeID and the file, checks that the token's account carries the addlayout special-ops
 * flag, and maps the page's graphicItem and caption elements onto LayoutsTypeLayout objects.
 * Stored procedures then run in order: AddNewLayout returns the new layout key, then one
 * AddLayoutWell per graphic item, one AddLayoutCaption per caption and, for ImageBookSquare only,
 * one AddLayoutToCategory per listed category. Every failure throws to a single catch, which keeps
 * any specific result already built, and the finally block always writes the result.
 */
using System;
using System.Xml;
using System.IO;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Utility;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Schema;
using System.Data.SqlClient;
using VellevanX.Core;
using VellevanX.Core.Schemas.Layouts;
using VellevanX.Core.Objects;

public partial class SubmitLayout : System.Web.UI.Page
{
    /// <summary>
    /// Set from clientTypeID; isBook decides whether category links are written.
    /// </summary>
    protected bool isBook = false;
    protected bool isCard = false;

    protected AccountToken accountToken;

    /// <summary>
    /// Shared by DBConn and DBDConn; each stored-procedure call gets a fresh pair.
    /// </summary>
    protected System.Data.SqlClient.SqlConnection conn;
    protected System.Data.SqlClient.SqlCommand comm;

    /// <summary>
    /// Set to a specific code before each deliberate throw, so the catch keeps it instead of
    /// reporting FAIL.
    /// </summary>
    protected string resultXML;

    protected void Page_Load(object sender, EventArgs e)
    {
        string tokenData = Request["token"];
        string categoryList = Request["layoutCategories"];
        int clientTypeID = -1;

        // A missing or non-numeric clientTypeID falls back to -1, which the check below rejects.
        if (!int.TryParse(Request["clientTypeID"], out clientTypeID))
            clientTypeID = -1;

        // Only the first uploaded file is read; with no file, layoutXml stays null.
        string layoutXml = Request.Files.Count > 0 ? new StreamReader(Request.Files[0].InputStream).ReadToEnd() : null;

        DALLayout dalLayout = new DALLayout();

        try
        {
            if (string.IsNullOrEmpty(tokenData) || clientTypeID == -1 || string.IsNullOrEmpty(layoutXml))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadPostFormat);
                // Throwing sends control to the shared catch for logging, and the BadPostFormat
                // result set just above survives there because resultXML is no longer empty.
                throw new Exception("Bad post format.");
            }

            if (clientTypeID == (int)ProductTypes.ImageBookSquare)
            {
                isBook = true;
            }
            else if (clientTypeID == (int)ProductTypes.ImageCard)
            {
                isCard = true;
            }

            accountToken = Account.GetDecryptedToken(tokenData);

            // A decrypted token without an account id counts as invalid.
            if (accountToken.token.accountID == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
                throw new Exception("Bad account token.");
            }

            // specialOps is read as SpecialOpsFlags; without addlayout the request is refused with
            // LackPermissionRequired.
            if (((SpecialOpsFlags)accountToken.token.specialOps).HasFlag(SpecialOpsFlags.addlayout) == false)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.LackPermissionRequired);
                throw new Exception("Account lacks required permission.");
            }

            XmlDocument doc = new XmlDocument();
            // Malformed XML, a missing pageType, or any missing or non-numeric field below throws,
            // and the catch then returns FAIL.
            doc.LoadXml(layoutXml);

            LayoutsTypeLayout layout = new LayoutsTypeLayout();
            layout.applyTo = doc.SelectSingleNode("/page/pageType").InnerText;

            // Graphic items are the graphicItem children of /page/graphicItems, taken in document
            // order.
            XmlNodeList items = doc.SelectNodes("/page/graphicItems/graphicItem");
            LayoutsTypeLayoutGraphicItem[] graphicItems = new LayoutsTypeLayoutGraphicItem[items.Count];

            for (int i = 0; i < items.Count; i++)
            {
                XmlNode item = items[i];

                LayoutsTypeLayoutGraphicItem graphicItem = new LayoutsTypeLayoutGraphicItem();
                // Graphic items are numbered from 1, so the third graphicItem gets pageIndex 3.
                graphicItem.pageIndex = i + 1;
                // descendant:: matches at any depth under the item; float.Parse reads the text
                // using the server's current culture.
                graphicItem.positionX = float.Parse(item.SelectSingleNode("descendant::positionX").InnerText);
                graphicItem.positionY = float.Parse(item.SelectSingleNode("descendant::positionY").InnerText);
                graphicItem.width = float.Parse(item.SelectSingleNode("descendant::width").InnerText);
                graphicItem.height = float.Parse(item.SelectSingleNode("descendant::height").InnerText);
                graphicItem.rotation = float.Parse(item.SelectSingleNode("descendant::rotation").InnerText);
                // Both flags start at 0 and become 1 only when a filter named exactly Border or
                // DropShadow is present; other filter names are ignored.
                graphicItem.whiteBorder = 0;
                graphicItem.shadow = 0;

                foreach (XmlNode filter in item.SelectNodes("descendant::filters/filter/name"))
                {
                    if (filter.InnerText == "Border")
                    {
                        graphicItem.whiteBorder = 1;
                    }
                    else if (filter.InnerText == "DropShadow")
                    {
                        graphicItem.shadow = 1;
                    }
                }

                // maskShape is looked up only as a direct child. An empty value or the text "null"
                // leaves it unset, so no @maskShape parameter is sent.
                var shapeNode = item.SelectSingleNode("maskShape");
                if (shapeNode != null && !string.IsNullOrWhiteSpace(shapeNode.InnerText) && shapeNode.InnerText != "null")
                {
                    graphicItem.maskShape = shapeNode.InnerText;
                }

                graphicItems[i] = graphicItem;
            }

            layout.GraphicItems = graphicItems;

            // Captions are caption elements that sit beside the graphicItem elements under
            // /page/graphicItems.
            XmlNodeList captions = doc.SelectNodes("/page/graphicItems/caption");
            LayoutsTypeLayoutCaptionItem[] captionItems = new LayoutsTypeLayoutCaptionItem[captions.Count];

            for (int i = 0; i < captions.Count; i++)
            {
                XmlNode item = captions[i];

                LayoutsTypeLayoutCaptionItem captionItem = new LayoutsTypeLayoutCaptionItem();
                // Captions are numbered from 0, unlike graphic items, so the third caption gets
                // pageIndex 2; this value is sent as @captionIndex.
                captionItem.pageIndex = i;
                captionItem.captionLocationX = float.Parse(item.SelectSingleNode("descendant::positionX").InnerText);
                captionItem.captionLocationY = float.Parse(item.SelectSingleNode("descendant::positionY").InnerText);
                captionItem.captionWidth = float.Parse(item.SelectSingleNode("descendant::width").InnerText);
                captionItem.captionHeight = float.Parse(item.SelectSingleNode("descendant::height").InnerText);
                captionItem.captionFontName = item.SelectSingleNode("descendant::fontFamily").InnerText;
                captionItem.captionFontSize = float.Parse(item.SelectSingleNode("descendant::fontSize").InnerText);
                captionItem.captionFontColor = item.SelectSingleNode("descendant::fontColor").InnerText;

                // Maps the client's alignment words to Near, Center, Far and Justify; any other
                // value leaves captionJustification unset.
                switch (item.SelectSingleNode("descendant::fontAlignment").InnerText)
                {
                    case "left":
                        captionItem.captionJustification = "Near";
                        break;
                    case "center":
                        captionItem.captionJustification = "Center";
                        break;
                    case "right":
                        captionItem.captionJustification = "Far";
                        break;
                    case "justify":
                        captionItem.captionJustification = "Justify";
                        break;
                }

                // bool.Parse accepts only true or false in any letter case; anything else throws
                // and the request fails.
                if (bool.Parse(item.SelectSingleNode("descendant::isBold").InnerText) == true)
                {
                    captionItem.captionFontStyle = "Bold";
                }
                else
                {
                    captionItem.captionFontStyle = "Regular";
                }

                captionItems[i] = captionItem;
            }

            layout.CaptionItems = captionItems;

            string layoutPK = null;

            try
            {
                // Rows are written only after the whole document has been parsed, so a parse error
                // stores nothing.
                DBConn();

                comm.CommandText = "VellevanX.AddNewLayout";

                comm.Parameters.AddWithValue("@clientTypeID", clientTypeID);
                comm.Parameters.AddWithValue("@applyTo", layout.applyTo);
                comm.Parameters.AddWithValue("@author", accountToken.token.accountID);
                // The scalar result is cast to string, and a null or empty key stops the request
                // before any wells are added.
                layoutPK = (string)comm.ExecuteScalar();

                if (string.IsNullOrEmpty(layoutPK))
                {
                    throw new Exception("Failed to create new layout.");
                }
            }
            finally
            {
                // Closing in finally releases the connection even when the procedure call throws.
                DBDConn();
            }

            // This code opens no transaction, so if a later call throws, rows written by earlier
            // calls remain.
            foreach (LayoutsTypeLayoutGraphicItem graphicItem in layout.GraphicItems)
            {
                try
                {
                    // Each call opens a new connection and command, so parameters from the
                    // previous item do not carry over.
                    DBConn();

                    comm.CommandText = "VellevanX.AddLayoutWell";

                    comm.Parameters.AddWithValue("@layoutPK", layoutPK);
                    comm.Parameters.AddWithValue("@pageIndex", graphicItem.pageIndex);
                    comm.Parameters.AddWithValue("@shadow", graphicItem.shadow);
                    comm.Parameters.AddWithValue("@whiteBorder", graphicItem.whiteBorder);
                    comm.Parameters.AddWithValue("@layoutX", graphicItem.positionX);
                    comm.Parameters.AddWithValue("@layoutY", graphicItem.positionY);
                    comm.Parameters.AddWithValue("@layoutRotation", graphicItem.rotation);
                    comm.Parameters.AddWithValue("@layoutWidth", graphicItem.width);
                    comm.Parameters.AddWithValue("@layoutHeight", graphicItem.height);

                    if (!string.IsNullOrEmpty(graphicItem.maskShape))
                    {
                        comm.Parameters.AddWithValue("@maskShape", graphicItem.maskShape);
                    }

                    // Each insert must report exactly one affected row; any other count aborts the
                    // remaining inserts.
                    if (comm.ExecuteNonQuery() != 1)
                    {
                        throw new Exception("Error adding well information.");
                    }
                }
                finally
                {
                    DBDConn();
                }
            }

            foreach (LayoutsTypeLayoutCaptionItem captionItem in layout.CaptionItems)
            {
                try
                {
                    DBConn();

                    comm.CommandText = "VellevanX.AddLayoutCaption";

                    comm.Parameters.AddWithValue("@layoutPK", layoutPK);
                    comm.Parameters.AddWithValue("@captionLocationX", captionItem.captionLocationX);
                    comm.Parameters.AddWithValue("@captionLocationY", captionItem.captionLocationY);
                    comm.Parameters.AddWithValue("@captionWidth", captionItem.captionWidth);
                    comm.Parameters.AddWithValue("@captionHeight", captionItem.captionHeight);
                    comm.Parameters.AddWithValue("@captionJustification", captionItem.captionJustification);
                    comm.Parameters.AddWithValue("@fontPK", captionItem.captionFontName);
                    comm.Parameters.AddWithValue("@fontSize", captionItem.captionFontSize);
                    comm.Parameters.AddWithValue("@fontStyle", captionItem.captionFontStyle);
                    comm.Parameters.AddWithValue("@fontColor", captionItem.captionFontColor);
                    comm.Parameters.AddWithValue("@captionIndex", captionItem.pageIndex);

                    if (comm.ExecuteNonQuery() != 1)
                    {
                        throw new Exception("Error adding caption information.");
                    }
                }
                finally
                {
                    DBDConn();
                }
            }

            //Check if we need to add this to some categories
            if (isBook && !string.IsNullOrEmpty(categoryList))
            {
                // Category keys are split on commas without trimming, so "4, 9" sends "4" and "
                // 9".
                foreach (string layoutCategoryPK in categoryList.Split(','))
                {
                    try
                    {
                        DBConn();

                        comm.CommandText = "VellevanX.AddLayoutToCategory";

                        comm.Parameters.AddWithValue("@layoutCategoryPK", layoutCategoryPK);
                        comm.Parameters.AddWithValue("@layoutPK", layoutPK);
                        if (comm.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Error adding layout to layout category.");
                        }
                    }
                    finally
                    {
                        DBDConn();
                    }
                }
            }

            // The new layout key is returned inside a LayoutPK element.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, "<LayoutPK>" + layoutPK + "</LayoutPK>");
        }
        catch (Exception ex)
        {
            // Keeps a specific result code set before a deliberate throw; otherwise reports FAIL.
            if (string.IsNullOrEmpty(resultXML))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAIL);
            }

            // accountToken is null when the failure came before decryption, hence the fallback
            // text.
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "Error in SubmitLayout." +
                "\nlayoutCategories=" + categoryList +
                "\nclientTypeID=" + clientTypeID +
                "\nuserID=" + (accountToken?.token.accountID ?? "<not loaded>"),
                ex, System.Diagnostics.EventLogEntryType.Warning);
        }
        finally
        {
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    /// <summary>
    /// Builds the shared connection and command for a stored-procedure call, with a 60-second
    /// command timeout and the connection string from Pilot.Lookup. Each call must be paired with
    /// DBDConn.
    /// </summary>
    protected void DBConn()
    {
        try
        {
            conn = new SqlConnection(Pilot.Lookup("", "VellevanX"));
            conn.Open();
            comm = new SqlCommand();
            comm.CommandTimeout = 60;
            comm.Connection = conn;
            comm.CommandType = System.Data.CommandType.StoredProcedure;
        }
        catch (Exception ex)
        {
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "Could not initialize database connection.", ex, System.Diagnostics.EventLogEntryType.Error);
            // Rethrows after logging so the caller's catch still produces the failure result.
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no connection is open; otherwise closes it and clears both fields, so the
    /// next DBConn starts fresh.
    /// </summary>
    protected void DBDConn()
    {
        if (conn != null)
        {
            conn.Close();
            comm = null;
            conn = null;
        }
    }
}
