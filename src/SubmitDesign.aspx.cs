/*
 * Accepts an uploaded project XML file with form fields, checks the account token and product
 * type, and turns the project into a stored design. Page_Load drives the flow: ValidateRequest and
 * ExtractXMLData fill the shared theme model, then images are registered with the image server,
 * each background and embellishment is added once, and the design with its pages, wells and
 * captions is written through stored procedures. A step that fails for a known reason sets
 * resultXML to a specific return code before throwing, so the catch keeps that code instead of a
 * general error. The response is always an XML result document, which carries the new design ID on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using SystemEventLog = VellevanX.Core.Logger.Logger.SystemEventLog;

public class SubmitDesign : System.Web.UI.Page
{
    /// <summary>
    /// Design model filled by ValidateRequest and ExtractXMLData, then read by every database step
    /// in Page_Load.
    /// </summary>
    protected ThemeProject theme = new ThemeProject();
    protected XmlDocument projectXML = new XmlDocument();
    /// <summary>
    /// Cover pages of a book, in back, spine, front order; each page's position in this list
    /// becomes the page index of its 'C' page.
    /// </summary>
    protected List<XmlNode> customPagesXML = new List<XmlNode>();

    /// <summary>
    /// Name suffix that marks a backer design; ExtractXMLData strips it from the name and sets
    /// IsBacker instead.
    /// </summary>
    protected const string backerSuffix = " - backer";

    protected string tokenString;
    protected string projectXMLText;
    protected string emailAddress;
    protected XmlNodeList pagesXML;
    /// <summary>
    /// Background image size chosen from the product type in ValidateRequest; Page_Load uses it
    /// when registering local-file assets.
    /// </summary>
    protected VellevanImageType bgType;
    DBHelper dbHelper = new DBHelper("default", "default");
    /// <summary>
    /// Shared by every database call; each call assigns a fresh list before adding its parameters.
    /// </summary>
    List<SqlParameter> parameters;
    /// <summary>
    /// Response body. It is set only when a step knows its return code, so the catch can tell a
    /// known failure from an unexpected one.
    /// </summary>
    protected string resultXML;

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // The order matters: ValidateRequest reads the posted file and fields that
            // ExtractXMLData parses, and both must finish before any image or database work.
            LogRequest();
            ValidateRequest();
            ExtractXMLData();

            // Register any assets that are not in MDS with the image server.
            foreach (ProjectImage asset in theme.Images.Where(i => !i.IsInMDS))
            {
                // Local-file assets carry their client image ID as GuidString until here;
                // registering them swaps in the server GUID that the lookup below uses.
                if (!asset.IsServerAsset)
                {
                    string serverUrl = GetServerUrlByClientID(asset.GuidString);
                    asset.GuidString = DALVellevanImage.RegisterNewImage(bgType, asset.ImageName, serverUrl, true);
                }

                // Server assets and newly registered ones are both looked up here, so all three of
                // their URLs come from the image server.
                XmlNode imageServerNode = DALVellevanImage.GetImageInfo(asset.GuidString).SelectSingleNode("/BackgroundsNavigation/backgrounds/navElement/background");
                if (imageServerNode == null)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidImageURL);
                    throw new Exception("Invalid Image URL (Image ID = " + asset.GuidString + ") on page " + asset.Well.Page.PageType + asset.Well.Page.PageIndex + ".");
                }

                asset.OriginalUrl = imageServerNode.SelectSingleNode("highres").InnerText;
                asset.WorkUrl = imageServerNode.SelectSingleNode("lowres").InnerText;
                asset.ThumbnailUrl = imageServerNode.SelectSingleNode("thumbnail").InnerText;
            }

            // For books, the backgrounds are also grouped under the theme name on the backgrounds
            // service before the design is created.
            if (theme.IsBook)
            {
                // Builds a comma list of distinct, non-empty background GUIDs; for backgrounds a,
                // b, a it becomes "a,b," and the trailing comma is removed below to give "a,b".
                StringBuilder backgroundIDs = new StringBuilder();
                foreach (string bgId in theme.Pages.Where(p => p.Background != null && p.Background.ImageAsset != null).Select(p => p.Background.ImageAsset.GuidString).Distinct())
                {
                    if (!string.IsNullOrEmpty(bgId))
                    {
                        backgroundIDs.Append(bgId + ",");
                    }
                }
                if (backgroundIDs.Length > 0)
                {
                    backgroundIDs.Remove(backgroundIDs.Length - 1, 1);
                    // The theme name and IDs travel in the query string, so the POST body is
                    // empty.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Pilot.Access["prodBackgroundsDB"] + "/PrivateServices/AddToTheme.aspx?theme=" + Uri.EscapeDataString(theme.Name) + "&backgroundIDs=" + backgroundIDs);
                    request.Method = "POST";
                    request.KeepAlive = false;
                    request.ContentLength = 0;

                    XmlDocument addToThemeXml = new XmlDocument();

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            addToThemeXml.LoadXml(reader.ReadToEnd());
                        }
                    }
                    // Any result other than Success stops the submit before any design rows are
                    // written.
                    if (int.Parse(addToThemeXml.SelectSingleNode("/ServiceResult/Result").InnerText) != (int)ReturnCodes.Success)
                    {
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidImageURL);
                        throw new Exception("Failed to create background group.\n");
                    }
                }
            }

            // Add unique Background images used in this Project to the DB.
            foreach (ProjectImage image in theme.BackgroundImages.Where(i => !i.IsInMDS).GroupBy(i => i.ImageGuid)
                .Select(g => g.OrderByDescending(b => b.ImageGuid))
                .Select(g => g.First()))
            {
            	// Images already in MDS are skipped, and grouping by ImageGuid keeps one image per
            	// GUID, so a background used on several pages is inserted once. Its description
            	// names the page of the kept image, e.g. "Spring#P3".
            	parameters = new List<SqlParameter>();
            	parameters.Add(DBHelper.NewParameter<string>("@backgroundPK", image.GuidString));
            	parameters.Add(DBHelper.NewParameter<string>("@highresFile", image.OriginalUrl));
            	parameters.Add(DBHelper.NewParameter<string>("@lowresFile", image.WorkUrl));
            	parameters.Add(DBHelper.NewParameter<string>("@thumbnailFile", image.ThumbnailUrl));
            	parameters.Add(DBHelper.NewParameter<string>("@description", theme.Name + "#" + image.Well.Page.PageType + image.Well.Page.PageIndex));

            	dbHelper.GetQueryRowCount("AddNewBackground", parameters, 60);
            }

            // Add unique Embellishment images used in this Project to the DB.
            foreach (ProjectImage image in theme.WellImages.Where(i => !i.IsInMDS).GroupBy(i => i.ImageGuid)
                .Select(g => g.OrderByDescending(b => b.ImageGuid))
                .Select(g => g.First()))
            {
                // The cast gives access to the well index, which the description adds after the
                // page, e.g. "Spring#P3,2".
                PageWell well = (PageWell)image.Well;
                
                parameters = new List<SqlParameter>();
                parameters.Add(DBHelper.NewParameter<string>("@guid", image.GuidString));
                parameters.Add(DBHelper.NewParameter<string>("@highresFile", image.OriginalUrl, false));
                parameters.Add(DBHelper.NewParameter<string>("@lowresFile", image.WorkUrl, false));
                parameters.Add(DBHelper.NewParameter<string>("@thumbnailFile", image.ThumbnailUrl, false));
                parameters.Add(DBHelper.NewParameter<string>("@description", theme.Name + "#" + well.Page.PageType + well.Page.PageIndex + "," + well.WellIndex));

                dbHelper.GetQueryRowCount("AddNewEmbellishment", parameters, 60);
            }

            string themeID = null; // The new ID from the new entry in the Theme table.

            parameters = new List<SqlParameter>();
            parameters.Add(DBHelper.NewParameter<string>("@description", theme.Name));
            parameters.Add(DBHelper.NewParameter<string>("@userProjectClientID", theme.UserProjectClientID));
            parameters.Add(DBHelper.NewParameter<int>("@clientTypeID", theme.ClientTypeID));
            // Backer designs have no preview image because ExtractXMLData skips it, so the preview
            // columns are left out.
            if (!theme.IsBacker)
            {
                parameters.Add(DBHelper.NewParameter<string>("@clientThumbnail", theme.DesignPreview.ThumbnailUrl));
                parameters.Add(DBHelper.NewParameter<string>("@clientImage", theme.DesignPreview.OriginalUrl));
            }
            parameters.Add(DBHelper.NewParameter<string>("@themeCategory", theme.DesignCategory, true));
            parameters.Add(DBHelper.NewParameter<string>("@fontPK", theme.DefaultFont.FontFace, true));
            parameters.Add(DBHelper.NewParameter<float>("@fontSize", theme.DefaultFont.FontSize));
            parameters.Add(DBHelper.NewParameter<string>("@fontStyle", theme.DefaultFont.FontStyle));
            parameters.Add(DBHelper.NewParameter<int>("@fontColor", theme.DefaultFont.FontColor));
            parameters.Add(DBHelper.NewParameter<int?>("@layoutCategoryPK", theme.LayoutCategory, true));
            // A fixed design is stored with bookGenieEnabled off, and a non-fixed one with it on.
            parameters.Add(DBHelper.NewParameter<bool>("@bookGenieEnabled", !theme.IsFixed));
            parameters.Add(DBHelper.NewParameter<bool>("@isBacker", theme.IsBacker));
            themeID = dbHelper.GetQueryScalar<string>("AddNewDesign", parameters, 60);
            // This failure sets no return code, so the catch reports it as a general error with
            // this message.
            if (string.IsNullOrEmpty(themeID))
            {
                throw new Exception("Failed to create Design.");
            }
            // Links every distinct background GUID of the project to the new design, including the
            // MDS ones that were not inserted above.
            foreach (string idOfBackgroundInUse in theme.BackgroundImages.Select(b => b.GuidString).Distinct())
            {
                parameters = new List<SqlParameter>();
                parameters.Add(DBHelper.NewParameter<string>("@backgroundPK", idOfBackgroundInUse));
                parameters.Add(DBHelper.NewParameter<string>("@themePK", themeID));

                dbHelper.GetQueryRowCount("AddExistingBGToTheme", parameters, 60);
            }

            // Add each page used in this Project to the DB.
            foreach (var page in theme.Pages.Where(p => !string.IsNullOrEmpty(p.LayoutID)))
            {
                // Only pages that have a LayoutID are stored as theme pages.
                AddPageToTheme(themeID, page);
            }

            // Add each Embellishment of each page used in this Project to the DB.
            foreach (var page in theme.Pages)
            {
                // Every well is written, even one with no image or border; the optional parameters
                // are added only when there is a value for them.
                foreach (var well in page.Wells)
                {
                    parameters = new List<SqlParameter>();
                    parameters.Add(DBHelper.NewParameter<string>("@themePK", themeID));
                    parameters.Add(DBHelper.NewParameter<char>("@pageType", well.Page.PageType));
                    parameters.Add(DBHelper.NewParameter<short>("@pageIndex", well.Page.PageIndex));
                    parameters.Add(DBHelper.NewParameter<short>("@wellIndex", well.WellIndex));
                    // Server embellishments go in here...
                    if (well.ImageAsset != null && well.ImageAsset.GuidString != null)
                    {
                        parameters.Add(DBHelper.NewParameter<string>("@embellishmentGuid", well.ImageAsset.GuidString));
                    }
                    // Border parameters...
                    if (!string.IsNullOrWhiteSpace(well.Border))
                    {
                        parameters.Add(DBHelper.NewParameter<int?>("@borderColor", well.BorderColor));
                        parameters.Add(DBHelper.NewParameter<float?>("@borderThickness", well.BorderThickness));
                    }

                    // Zero affected rows counts as a failure and stops the submit.
                    if (dbHelper.GetQueryRowCount("AddWellToTheme", parameters, 60) == 0)
                    {
                        throw new Exception(string.Format("Failed to add well {0} to theme on page {1}{2}.",
                            well.WellIndex, well.Page.PageType, well.Page.PageIndex));
                    }
                }
            }

            // Add each caption of this theme to the DB.
            foreach (var caption in theme.Captions)
            {
                // AddCaptionToDB returns false when the caption cannot be matched, and that is
                // reported as CaptionNotFound.
                if (!caption.AddCaptionToDB(themeID))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.CaptionNotFound);
                    throw new Exception("Could not match up caption " + caption.CaptionIndex + " on page " + caption.Page.PageIndex + ".");
                }
            }

            // On success the message is the new design ID, e.g. <Message>42</Message>.
            string message = "<Message>" + themeID + "</Message>";
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, message);
        }
        catch (Exception ex)
        {
            // A step that already chose its return code keeps it; any other failure becomes
            // GeneralError carrying the exception text.
            if (string.IsNullOrEmpty(resultXML))
            {
                string message = "<Message>" + ex.Message + "</Message>";
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.GeneralError, message);
            }

            // Failures are logged as warnings with the exception, after the result has been
            // chosen.
            SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "Error in SubmitDesign.\n", ex, EventLogEntryType.Warning);
        }
        finally
        {
            // Runs on success and on failure, replacing any page output with the XML result;
            // Response.End ends the request here.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    /// <summary>
    /// Inserts one page row for the design and throws when the procedure affects no row, which
    /// Page_Load reports as a general error.
    /// </summary>
    protected void AddPageToTheme(string designID, ProjectPage page)
    {
        parameters = new List<SqlParameter>();
        parameters.Add(DBHelper.NewParameter<string>("@themePK", designID));
        parameters.Add(DBHelper.NewParameter<short>("@pageIndex", page.PageIndex));
        parameters.Add(DBHelper.NewParameter<string>("@layoutPK", page.LayoutID));
        // Backer designs store every page with type 'B' instead of its own 'P' or 'C' type.
        parameters.Add(DBHelper.NewParameter<char>("@pageType", theme.IsBacker ? 'B' : page.PageType));
        parameters.Add(DBHelper.NewParameter<bool>("@isRepeatable", page.IsRepeatable));
        // A page without a background leaves this parameter out entirely.
        if (page.Background != null)
        {
            parameters.Add(DBHelper.NewParameter<string>("@backgroundPK", page.Background.ImageAsset.GuidString, true));
        }

        if (dbHelper.GetQueryRowCount("AddPageToTheme", parameters, 60) < 1)
        {
            throw new Exception("Failed to add page to theme.");
        }
    }

    /// <summary>
    /// Writes the posted form fields to the event log as an information entry, or a short note when
    /// no file was uploaded.
    /// </summary>
    protected void LogRequest()
    {
        string message;

        if (Request.Files.Count == 0 || Request.Files[0] == null) message = "\nNo uploaded files found!";
        else
		{
        	message = "tokenString=" + tokenString +
                      "\nisFixed=" + Request["isFixed"] +
                      "\nclientTypeID=" + Request["clientTypeID"] +
                      "\ndesignCategory=" + Request["designCategory"] +
                      "\nlayoutCategory=" + Request["layoutCategory"];
		}
        SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", message, EventLogEntryType.Information);
    }

    /// <summary>
    /// Copies the form fields and the uploaded project text into fields and the theme. It rejects
    /// the request with a specific return code when a required value is missing or malformed, the
    /// token cannot be decrypted, the account lacks AllowAltBackgrounds, or the product type is
    /// unsupported.
    /// </summary>
    protected void ValidateRequest()
    {
        tokenString = Request["token"];
        theme.DesignCategory = Request["designCategory"];
        theme.LayoutCategory = FrameworkHelper.TryParse<int>(Request["layoutCategory"]);
        emailAddress = Request["emailAddress"];

        // Only the first uploaded file is read as the project.
        if (Request.Files.Count == 0 || Request.Files[0] == null)
        {
            throw new Exception("Missing project file.");
        }

        StreamReader reader = new StreamReader(Request.Files[0].InputStream);
        projectXMLText = reader.ReadToEnd();

        bool fixedFlag;
        int productType;

        // isFixed must parse as a bool ("true" or "false", in any case) and clientTypeID as an
        // int; for example, clientTypeID=abc fails here with InvalidRequestFormat.
        if (string.IsNullOrEmpty(tokenString) || 
            string.IsNullOrEmpty(projectXMLText) || 
            !bool.TryParse(Request["isFixed"], out fixedFlag) || 
            !int.TryParse(Request["clientTypeID"], out productType) || 
            string.IsNullOrEmpty(emailAddress))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidRequestFormat);
            throw new Exception("Bad post format.");
        }

        theme.IsFixed = fixedFlag;
        theme.ClientTypeID = productType;

        // A null result means the token could not be decrypted into an account token.
        AccountToken token = Account.GetDecryptedToken(tokenString);

        if (token == null)
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidAccountToken);
            throw new Exception("Bad account token.");
        }

        // specialOps is a flags value: the account needs the AllowAltBackgrounds bit, whatever
        // other bits are set.
        SpecialOpsFlags specialOps = (SpecialOpsFlags)token.token.specialOps;

        if (!specialOps.HasFlag(SpecialOpsFlags.AllowAltBackgrounds))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.SpecialOpsError);
            throw new Exception("Account lacks required permission.");
        }

        // Each supported product type selects one of three background sizes for bgType; any other
        // value is rejected as UnsupportedProductID.
        switch (productType)
        {
            case (int)ProductTypes.VellevanSquare:
                bgType = VellevanImageType.Background512;
                break;
            case (int)ProductTypes.VellevanWide:
            case (int)ProductTypes.ImageBookSquare:
                bgType = VellevanImageType.Background1024;
                break;
            case (int)ProductTypes.ImageBookWide:
            case (int)ProductTypes.ImageCard:
                bgType = VellevanImageType.Background1500;
                break;
            default:
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnsupportedProductID);
                throw new Exception("Unsupported product type: " + productType);
        }
    }

    /// <summary>
    /// Parses the project XML into the theme: the name and backer state, the client project ID, the
    /// default font, the 'P' pages and, for books, the three cover pages. For non-backer designs it
    /// also finds and registers the preview image. A missing required node makes InnerText throw,
    /// which Page_Load reports as a general error.
    /// </summary>
    protected void ExtractXMLData()
    {
        // With no resolver, external resources that the document refers to are not fetched while
        // it loads.
        projectXML.XmlResolver = null;
        projectXML.LoadXml(projectXMLText);
        theme.Name = projectXML.SelectSingleNode("/Project/name").InnerText;

        // Hide the "- backer" suffix for the import UI. But set the theme state as a backer type.
        if (theme.IsBackerType && theme.Name.EndsWith(backerSuffix))
        {
            // Replace removes every occurrence of the suffix, so "Spring - backer" becomes
            // "Spring".
            theme.Name = theme.Name.Replace(backerSuffix, "");
            theme.IsBacker = true;
        }
        else theme.IsBacker = false;

        // The project ID is normalized to 32 hex digits without hyphens, e.g.
        // "0f8fad5b-d9cb-469f-a165-70867728950e" becomes "0f8fad5bd9cb469fa16570867728950e"; a
        // malformed GUID throws.
        theme.UserProjectClientID = Guid.Parse(projectXML.SelectSingleNode("Project/id").InnerText).ToString("N");
        theme.DefaultFont.FontFace = projectXML.SelectSingleNode("/Project/defaultFontFamily").InnerText;
        theme.DefaultFont.FontSize = float.Parse(projectXML.SelectSingleNode("/Project/defaultFontSize").InnerText);
        theme.DefaultFont.FontColor = int.Parse(projectXML.SelectSingleNode("/Project/defaultFontColor").InnerText);
        theme.DefaultFont.IsBold = bool.Parse(projectXML.SelectSingleNode("/Project/defaultFontIsBold").InnerText);
        theme.DefaultFont.IsItalic = bool.Parse(projectXML.SelectSingleNode("/Project/defaultFontIsItalic").InnerText);
        // Only pages whose pageType is 'P' become regular pages; cover pages are found separately
        // by their ID.
        pagesXML = projectXML.SelectNodes("/Project/pages/page[pageType='P']");
        
        if (theme.IsBook)
		{
        	// Each cover element names its page by pageID; the back, spine and front pages are
        	// added in that order and become 'C' pages 0, 1 and 2.
        	customPagesXML.Add(projectXML.SelectSingleNode("/Project/pages/page[(id='" + projectXML.SelectSingleNode("/Project/coverElements/customCoverBack/pageID").InnerText + "')]"));
            customPagesXML.Add(projectXML.SelectSingleNode("/Project/pages/page[(id='" + projectXML.SelectSingleNode("/Project/coverElements/customCoverSpine/pageID").InnerText + "')]"));
            customPagesXML.Add(projectXML.SelectSingleNode("/Project/pages/page[(id='" + projectXML.SelectSingleNode("/Project/coverElements/customCoverFront/pageID").InnerText + "')]"));
        }
        
        if (!theme.IsBacker)
		{
	        XmlNode designPreviewNode = null;
	        // Books upload the preview at _1024_ and other themes at _512_, unless the chosen
	        // image switches the size below.
	        VellevanImageType uploadType = theme.IsBook ? VellevanImageType._1024_ : VellevanImageType._512_;
    	
	        foreach (XmlNode imageXML in projectXML.SelectNodes("/Project/images/image"))
	        {
	            // An image qualifies when its size matches one of the listed pairs: 114x90 only
	            // for non-card themes, 456x360 for any theme, and 2175x1886 or 500x500 only for
	            // cards.
	            if ((!theme.IsCard && imageXML["width"].InnerText == "114" &&
	                imageXML["height"].InnerText == "90") ||
						(imageXML["width"].InnerText == "456" &&
						imageXML["height"].InnerText == "360") ||
	                  (theme.IsCard && ((imageXML["width"].InnerText == "2175" &&
	                  					imageXML["height"].InnerText == "1886") ||
	                 					(imageXML["width"].InnerText == "500" &&
	                 					imageXML["height"].InnerText == "500"))))
	            {
	                // A qualifying image that is also placed on a page as a graphicItem is
	                // skipped; the first unplaced one becomes the preview.
	                if (projectXML.SelectSingleNode("//graphicItem[imageID='" + imageXML["id"].InnerText + "']") == null)
	                {
	                    designPreviewNode = imageXML;
	                    
	                    // A 500-wide preview is uploaded at _1500_ instead.
	                    if (imageXML["width"].InnerText == "500")
	                    {
	                    	uploadType = VellevanImageType._1500_;
	                    }
	                    
						break;
	                }
	            }
	        }

			// Stop if no valid preview image was found.
	        if (designPreviewNode == null)
	        {
	            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ImageNotFound);
	            throw new Exception("Design preview image not found.");
	        }
    	
	        string filename = designPreviewNode["filename"].InnerText;
	        string imageName = System.IO.Path.GetFileNameWithoutExtension(filename);
	        // The preview file is found by its client ID and the request's email, then registered
	        // and looked up again to get its high-res and thumbnail URLs.
	        string previewPath = GetServerUrlByClientID(designPreviewNode["id"].InnerText);
	        string previewGUID = DALVellevanImage.RegisterNewImage(uploadType, imageName, previewPath, true);

	        XmlDocument previewXml = DALVellevanImage.GetImageInfo(previewGUID);
	        string previewImageUrl = previewXml.SelectSingleNode("/BackgroundsNavigation/backgrounds/navElement/background/highres").InnerText;
	        string previewThumbUrl = previewXml.SelectSingleNode("/BackgroundsNavigation/backgrounds/navElement/background/thumbnail").InnerText;

	        theme.DesignPreview = new ProjectImage(previewGUID, previewImageUrl, imageName, previewThumbUrl);
        }

        // Regular pages are numbered by their order in the document, starting at 0.
        for (short i = 0; i < pagesXML.Count; i++)
        {
            ProcessPageXml(pagesXML[i], new ProjectPage(theme, 'P', i));
        }
     
        for (short i = 0; i < customPagesXML.Count; i++)
        {
            ProcessPageXml(customPagesXML[i], new ProjectPage(theme, 'C', i));
        }
    }

    /// <summary>
    /// Fills a page from its XML. Layout and repeatability are always set; for fixed themes or
    /// cover pages it also reads the background, the captions and the embellishment wells with
    /// their borders.
    /// </summary>
    protected void ProcessPageXml(XmlNode pageXml, ProjectPage projectPage)
    {
        projectPage.LayoutID = pageXml["currentLayout"].InnerText;
        // Regular pages after the first three, and all cover pages, are repeatable; for example,
        // 'P' page 3 is repeatable and 'P' page 2 is not.
        projectPage.IsRepeatable = projectPage.PageIndex > 2 || projectPage.PageType == 'C';

        if (theme.IsFixed || projectPage.PageType == 'C') // Only process the images and captions if the theme is Fixed, or the page is a fixed type.
        {
            // Get the background image.
            XmlNode bgXml = pageXml.SelectSingleNode("background/graphicItem/imageID");
            if (bgXml != null && !string.IsNullOrEmpty(bgXml.InnerText))
            {
                BackgroundWell newBg = new BackgroundWell(projectPage);
                string bgID = bgXml.InnerText;
                ProcessImageXml(bgID, newBg);
            }

            // Process all the captions on this page.
            XmlNodeList captionsXml = pageXml.SelectNodes("graphicItems/caption");
            // Captions are read only for fixed themes, so the cover pages of a non-fixed theme get
            // images and borders but no captions.
            if (theme.IsFixed)
            {
                for (byte i = 0; i < captionsXml.Count; i++)
                {
                    XmlNode captionXml = captionsXml[i];
                    ProjectCaption newCaption = new ProjectCaption(projectPage, i);
                    newCaption.ParseXml(captionXml);
                }
            }

            // Process all the embellishments on this page.
            XmlNodeList embellishmentsXml = pageXml.SelectNodes("graphicItems/graphicItem");
            // An item's position on the page is its well index, whether or not it has an image.
            for (byte i = 0; i < embellishmentsXml.Count; i++)
            {
                XmlNode imageIDXml = embellishmentsXml[i]["imageID"];
                if (imageIDXml != null)
                {
                    // An empty embellishment has no image to process.
                    string imageID = imageIDXml.InnerText;
                    // Besides an empty value, the literal text "null" also marks an embellishment
                    // without an image.
                    if (!string.IsNullOrEmpty(imageID) && imageID != "null")
                    {
                        PageWell newEmbl = projectPage.GetWell(i);
                        ProcessImageXml(imageIDXml.InnerText, newEmbl);
                    }
                }

                XmlNode borderNode = embellishmentsXml[i].SelectSingleNode("filters/filter[name='Border']");

                if (borderNode != null && borderNode["value"] != null // Border is ON
                	&& !string.IsNullOrWhiteSpace(borderNode["value"].InnerText))
                {
                	// Card themes keep any non-blank border value; other themes drop the value
                	// "16777215|1" and keep the rest.
                	if (theme.IsCard || borderNode["value"].InnerText != "16777215|1")
                	{
                		projectPage.GetWell(i).Border = borderNode["value"].InnerText;
                	}
                }
            }
        }
    }

    /// <summary>
    /// Builds the asset for an image ID, attached to the given well, and sorts it into server, MDS
    /// or local-file by ID length and URL prefix; an unknown URL form stops the submit with
    /// InvalidImageURL. Page_Load later registers the local ones and fetches URLs for all non-MDS
    /// ones.
    /// </summary>
    protected ProjectImage ProcessImageXml(string imageID, ImageWell well = null)
    {
        XmlNode imageXml = projectXML.SelectSingleNode("/Project/images/image[id='" + imageID + "']");

        string path = imageXml["originalURL"].InnerText;
        ProjectImage asset = new ProjectImage(imageID, path, null, null, null, null, well);

        // A 32-character ID is already a server GUID; the asset counts as MDS when its URL uses
        // the MDS static path.
        if (imageID.Length == 32) // This is a server asset.
        {
            asset.IsServerAsset = true;
            asset.IsInMDS = path.StartsWith("app-storage:/MDS/Static/");
        }
        else if (path.StartsWith("http://")) // FileID = server guid in originalURL.
        {
            // Takes as the server GUID the 32 characters that start 16 characters past the start
            // of "/download/" in the URL.
            asset.GuidString = path.Substring(path.IndexOf("/download/") + 16, 32);
            asset.IsServerAsset = true;
            asset.IsInMDS = false;
        }
        else if (path.StartsWith("app-storage:/MDS/Static/")) // This is a MDS asset.
        {
            asset.IsServerAsset = asset.IsInMDS = true;
        }
        else if (path.StartsWith("file")) // This is a local file asset.
        {
            asset.IsServerAsset = asset.IsInMDS = false;
            string filename = imageXml["filename"].InnerText;
            // A local file is named after its file name without the extension, e.g. "beach.jpg"
            // gives "beach"; the image ID stays as GuidString for the client-ID lookup in
            // Page_Load.
            asset.ImageName = System.IO.Path.GetFileNameWithoutExtension(filename);
        }
        else
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidImageURL);
            throw new Exception(string.Format("Bad image ID {0}, URL {1}.", imageID, path));
        }

        return asset;
    }

    /// <summary>
    /// Returns the stored file path of the user image that matches the request's email and the
    /// given client ID, or stops the submit with InvalidParameters when there is none. Both the
    /// preview image and local-file assets go through it.
    /// </summary>
    protected string GetServerUrlByClientID(string clientID)
    {
        UserImage image = new UserImage();

        if (!image.GetUserImageByEmailAddressAndClientID(emailAddress, clientID))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidParameters);
            throw new Exception("Image " + clientID + " from emailAddress " + emailAddress + " not found in DB.");
        }

        return image.FilePath;
    }
}
