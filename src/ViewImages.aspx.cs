/*
 * Web form that shows the images of one user project as a column of thumbnails and one larger main
 * image. Page_Load first calls IsValidPostFormat, which takes installationID, clientID and token
 * from the request or falls back to the session. It validates the token and fills
 * accountTokenUnEncrypted and _clientID. Page_Load then loads the project through DALUserProject,
 * builds an ImageButton for every page and every non-server image, and picks the main image: the
 * first thumbnail on the first load, or the one named by the Img parameter on a postback.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using VellevanX.Core;
using VellevanX.Core.Utility;
using VellevanX.Core.Objects;
using VellevanX.Core.Schemas.UserProject;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;

public class ViewImages : System.Web.UI.Page
{
    /// <summary>
    /// Filled by TokenHelper.CheckToken inside IsValidPostFormat; every data call in Page_Load
    /// depends on it being set first.
    /// </summary>
    private AccountToken accountTokenUnEncrypted;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    protected System.Web.UI.WebControls.Panel pnlThumbs;
    protected System.Web.UI.WebControls.Image imgMain;


    protected void Page_Load(object sender, EventArgs e)
    {
        // An invalid request is logged as a warning and the page then renders with no thumbnails;
        // a failure while logging is swallowed.
        if (!this.IsValidPostFormat())
        {
            try
            {
                Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "FileUpload.Page_Load: invalid post format: <" + Request.RawUrl + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
            }
            catch
            {
            }
            return;
        }
        
        // The globalCacheDirectory prefix is later cut from each stored file path to build the
        // Images/ URL.
        string localCacheDirectory = System.Configuration.ConfigurationManager.AppSettings["globalCacheDirectory"];

        //Build thumbnail linkbuttons
        VellevanX.Core.DataAccessServices.DALUserProject dalUserProject = new VellevanX.Core.DataAccessServices.DALUserProject();
        VellevanX.Core.ReturnCodes returnCode = VellevanX.Core.ReturnCodes._UNDEFINED_VALUE;
        Project proj = dalUserProject.GetUserProjectXML(accountTokenUnEncrypted, this._clientID, ref returnCode);
        // The array has one slot per page plus one per counted project image. Images marked
        // isServerResource are skipped below, so their slots stay null at the end of the array.
        ImageButton[] imgFront = new ImageButton[VellevanX.Core.DataAccessServices.DALUserProject.GetProjectImagesCount(proj.images, false) + proj.pages.page.Length];
        int counter = 0;

        // Thumbnails are rebuilt on every request, postbacks included, because dynamically added
        // controls are not recreated by ASP.NET. The postback branch below also needs these
        // buttons to match the Img parameter.
        for (int z = 0; z < proj.pages.page.Length; z++)
        {
            //Create thumbnail image button
            imgFront[counter] = new ImageButton();
            DALUserImage dalUserImage = new DALUserImage();
            ReturnCodes status = ReturnCodes._UNDEFINED_VALUE;
            // Each page id is turned into a Guid and fetched as a UserImage; a badly formed id
            // throws here.
            VellevanX.Core.Objects.UserImage pageImage = dalUserImage.GetImage(accountTokenUnEncrypted, new Guid(proj.pages.page[z].id), out status);

            if (status == ReturnCodes._SUCCESS)
            {
                if (pageImage.FilePath != null)
                {
                    // Example: with globalCacheDirectory "D:\cache\" and FilePath
                    // "D:\cache\a.jpg", the URL becomes "Images/a.jpg".
                    imgFront[counter].ImageUrl = @"Images/" + pageImage.FilePath.Replace(localCacheDirectory, "");
                }
                else
                {
                    imgFront[counter].ImageUrl = @"Images/notfound.gif";
                }
                imgFront[counter].Width = 160;
                imgFront[counter].Height = 100;
                imgFront[counter].BorderStyle = BorderStyle.Inset;
                imgFront[counter].BorderWidth = 2;
                // With no file path, Path.GetFileName("Fill Image") just returns "Fill Image",
                // which becomes the alt text.
                imgFront[counter].AlternateText = pageImage.FilePath != null ? Path.GetFileName(pageImage.FilePath) : Path.GetFileName("Fill Image");
                // The PostBackUrl carries the image URL as Img, so on postback the main image can
                // be chosen by comparing against it.
                imgFront[counter].PostBackUrl = @"ViewImages.aspx?Img=" + imgFront[counter].ImageUrl;

                pnlThumbs.Controls.Add(imgFront[counter]);
            }
            else
            {
                imgFront[counter].ImageUrl = @"Images/notfound.gif";
                imgFront[counter].Width = 160;
                imgFront[counter].Height = 100;
                imgFront[counter].BorderStyle = BorderStyle.Inset;
                imgFront[counter].BorderWidth = 2;
                imgFront[counter].AlternateText = "Image not uploaded";
                // When the lookup fails, Img carries the image ID instead of a URL.
                imgFront[counter].PostBackUrl = @"ViewImages.aspx?Img=" + pageImage.ID.ToString();
                
                pnlThumbs.Controls.Add(imgFront[counter]);
            }

            // A label holding a line break after each button stacks the thumbnails vertically.
            Label space = new Label();
            space.Text = "<br/>";
            pnlThumbs.Controls.Add(space);
            // counter advances only when a slot is filled, so pages take the first slots and
            // uploaded images follow them.
            counter++;
        }

        for (int z = 0; z < VellevanX.Core.DataAccessServices.DALUserProject.GetProjectImagesCount(proj.images, false); z++)
        {
            // Server resource images are left out of the thumbnails and do not advance counter.
            if (!proj.images.image[z].isServerResource)
            {
                //Create thumbnail image button
                imgFront[counter] = new ImageButton();
                DALUserImage dalUserImage = new DALUserImage();
                ReturnCodes status = ReturnCodes._UNDEFINED_VALUE;
                VellevanX.Core.Objects.UserImage pageImage = dalUserImage.GetImage(accountTokenUnEncrypted, new Guid(proj.images.image[z].id), out status);

                if (status == ReturnCodes._SUCCESS)
                {
                    if (pageImage.FilePath != null)
                    {
                        imgFront[counter].ImageUrl = @"Images/" + pageImage.FilePath.Replace(localCacheDirectory, "");
                    }
                    else
                    {
                        imgFront[counter].ImageUrl = @"Images/notfound.gif";
                    }
                    imgFront[counter].Width = 160;
                    imgFront[counter].Height = 100;
                    imgFront[counter].BorderStyle = BorderStyle.Inset;
                    imgFront[counter].BorderWidth = 2;
                    // Unlike the page loop, the alt text here comes straight from FilePath with no
                    // fallback text for a null path.
                    imgFront[counter].AlternateText = Path.GetFileName(pageImage.FilePath);
                    imgFront[counter].PostBackUrl = @"ViewImages.aspx?Img=" + imgFront[counter].ImageUrl;

                    pnlThumbs.Controls.Add(imgFront[counter]);
                }
                else
                {
                    imgFront[counter].ImageUrl = @"Images/notfound.gif";
                    imgFront[counter].Width = 160;
                    imgFront[counter].Height = 100;
                    imgFront[counter].BorderStyle = BorderStyle.Inset;
                    imgFront[counter].BorderWidth = 2;
                    imgFront[counter].AlternateText = "Image not uploaded";
                    imgFront[counter].PostBackUrl = @"ViewImages.aspx?Img=" + pageImage.ID.ToString();

                    pnlThumbs.Controls.Add(imgFront[counter]);
                }

                Label space = new Label();
                space.Text = "<br/>";
                pnlThumbs.Controls.Add(space);
                counter++;
            }
        }

        // On the first load the first slot supplies the main image, which is the first page when
        // the project has pages.
        if (!this.Page.IsPostBack)
        {
            if (imgFront.Length > 0)
            {
                imgMain.ImageUrl = imgFront[0].ImageUrl;
            }
        }
        else
        {
            string requestedImage = Request.Params["Img"];

            foreach (ImageButton thumb in imgFront)
            {
                // Null slots, left by skipped server resource images, are passed over. The main
                // image is set to the requested value only if it matches a PostBackUrl that the
                // code itself built.
                if (thumb != null && thumb.PostBackUrl == @"ViewImages.aspx?Img=" + requestedImage)
                {
                    imgMain.ImageUrl = requestedImage;
                    break;
                }
            }
        }
    }

    override protected void OnInit(EventArgs e)
    {

        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        // InitializeComponent sets the page ID before base.OnInit raises Init.
        base.OnInit(e);
    }
        

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.ID = "KeyInitializationForm";

    }
   
    /// <summary>
    /// Set from the clientID parameter or the session by IsValidPostFormat, then passed to
    /// GetUserProjectXML.
    /// </summary>
    private string _clientID = String.Empty;
    private Guid _installationID = Guid.Empty;

    private bool IsValidPostFormat()
    {
        try
        {
            // Values present in the request are copied into the session, so later postbacks that
            // lack them still validate.
            if (Request.Params["installationID"] != null)
            {
                this._installationID = new Guid(Request.Params["installationID"]);
                Session["installationID"] = this._installationID;
            }
            else
            {
                // If neither the request nor the session has an installationID, unboxing the null
                // throws. The catch below then logs the exception and returns false.
                this._installationID = (Guid)Session["installationID"];
            }

            this._clientID = Request.Params["clientID"];

            if (this._clientID == null)
            {
                this._clientID = (String)Session["clientID"];
            }
            else
            {
                Session["clientID"] = this._clientID;
            }


            string encryptedToken = Request.Params["token"];

            if (encryptedToken == null)
            {
                encryptedToken = (String)Session["token"];

            }
            else
            {
                Session["token"] = encryptedToken;
            }

            string errorMessage = null;

            // CheckToken writes the decoded token into accountTokenUnEncrypted; any result other
            // than _SUCCESS rejects the request. The error message is not used.
            if (TokenHelper.CheckToken(encryptedToken, this._installationID, out this.accountTokenUnEncrypted, out errorMessage, false) != ReturnCodes._SUCCESS)
            {
                return false;
            }
            
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0);
            }
            catch
            {
            }
            return false;
        }
    }

    public void userProjects_Command(Object sender, DataGridCommandEventArgs e)
    {            
        string pId = e.Item.Cells[0].Text;
        // The first cell of the clicked row is put into the query string as id, unchanged.
        Response.Redirect(@"EditItem.aspx?id=" + pId);
    }
    protected void userProjects_SelectedIndexChanged(object sender, EventArgs e)
    {

    }
}
