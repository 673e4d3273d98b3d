/*
 * Receives an uploaded file chunk with its form parameters and registers it as an MDS background,
 * thumbnail or sticker for one or more product types. IsValidPostFormat runs first and fills the
 * private fields. Page_Load then sets _ownerID from the token, because GetUploadFilename builds
 * the save path from it. GetFileNameFromPost saves and MD5-checks the file, and the asset type
 * chooses which DALMDSServerResource add method runs once per product type. The finally block
 * deletes every file in filesToDelete and writes resultXML, which holds a result-code XML on every
 * path.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System.Xml.Linq;
using System.Collections.Generic;

public class MDSUploadServerResource : System.Web.UI.Page
{
    #region Private Properties

    /// <summary>
    /// Kept in the 32-digit Guid "N" form without hyphens; used in the file name prefix and in
    /// every DAL call.
    /// </summary>
    private string _clientID = String.Empty;
    /// <summary>
    /// Uppercase hex MD5 sent by the client, or the computed hash when the client sent none.
    /// </summary>
    private string _fileHash = String.Empty;
    private string _name = String.Empty;
    /// <summary>
    /// Parsed from the comma-separated productType parameter; each entry gets its own add call in
    /// Page_Load.
    /// </summary>
    private List<int> _productTypes = new List<int>();
    /// <summary>
    /// Selects the branch in Page_Load: 0 adds backgrounds, 1 thumbnails, 2 stickers; any other
    /// value gives ParametersInvalid.
    /// </summary>
    private int _assetType = -1;
    private string _categories = String.Empty;
    private string _tags = String.Empty;

    private string resultXML = String.Empty;
    private ReturnCodes _returnCode = ReturnCodes.Unknown;
    private FileTypes _fileType;
    private byte[] _fileHashMD5;
    /// <summary>
    /// Every path added here is deleted in Page_Load's finally, whatever the outcome; the list is
    /// also passed to the DAL add methods.
    /// </summary>
    private ArrayList filesToDelete = new ArrayList();
    private AccountToken accountTokenUnEncrypted;
    private int _fileSize;
    private string _designerName = String.Empty;
    private string _editorName = String.Empty;
    /// <summary>
    /// Empty until Page_Load copies the account ID from the token; GetUploadFilename puts it into
    /// the save path.
    /// </summary>
    private string _ownerID = String.Empty; // User ID of project.
    #endregion

    #region Private Methods
    /// <summary>
    /// Returns RequestFilenameInvalid when the request has no "fileChunk" part. Otherwise it saves
    /// the part to the cache path, records the size and hashes the saved file. When the client sent
    /// a hash, both are compared as uppercase hex strings, so a difference only in case is never a
    /// mismatch.
    /// </summary>
    private ReturnCodes GetFileNameFromPost(ref string uploadFilename)
    {
        HttpPostedFile thisPostedFile = Request.Files["fileChunk"];
        if(thisPostedFile == null)
            return ReturnCodes.RequestFilenameInvalid;

         //Get Upload filename
        uploadFilename = GetUploadFilename(UserImage.UserImageTypes.Normal);

        // save file send from client to server;  the file will be removed with the temp directory later
        thisPostedFile.SaveAs(uploadFilename);
        // Registered right after saving, so the file is deleted even when the hash check below
        // fails.
        filesToDelete.Add(uploadFilename);

        _fileSize = thisPostedFile.ContentLength;
        var hasher = new HashHelper();
        _fileHashMD5 = hasher.GetMD5HashFromFile(uploadFilename);
        string calculatedMD5 = hasher.ConvertMD5ToString(_fileHashMD5).ToUpper();

        if(string.IsNullOrEmpty(_fileHash))
            _fileHash = calculatedMD5;
        else if(_fileHash != calculatedMD5)
        {
            Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                "MDSUploadServerResource: Hash file mismatch. Calculated: <"
                + calculatedMD5 + "> Received: <"
                + _fileHash + ">",
                System.Diagnostics.EventLogEntryType.Warning);
            return ReturnCodes.FileHashMismatch;
        }

        return ReturnCodes.Success;
    }

    /// <summary>
    /// Checks the required parameters in a fixed order. The first missing one puts its own result
    /// code into resultXML and returns false. A malformed Guid or a non-integer number throws
    /// instead; the catch logs it and returns false with resultXML still empty, so Page_Load falls
    /// back to Unknown.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            string param = String.Empty;
            param = Request.Params["clientID"];
            if (param == null || param == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ProjectClientIDInvalid);
                return false;
            }
            // Parses any standard Guid format and rewrites it in the hyphen-free "N" form.
            _clientID = new Guid(Request.Params["clientID"]).ToString("N");

            param = Request.Params["name"];
            if (param == null || param == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ProjectNotFound);
                return false;
            }
            _name = Request.Params["name"];

            param = Request.Params["fileType"];
            if (param == null || param == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileType);
                return false;
            }
            // Any integer is cast; a value with no known extension is rejected further down, when
            // FilesHelper.GetFileExtension returns an empty string.
            _fileType = (FileTypes)Int32.Parse(Request.Params["fileType"]);

            param = Request.Params["assetType"];
            if (param == null || param == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ParametersInvalid);
                return false;
            }

            _assetType = Int32.Parse(Request.Params["assetType"]);

            param = Request.Params["productType"];
            // For stickers the productType parameter is ignored and replaced by a single -1, so
            // the sticker loop runs exactly once.
            if (_assetType == 2) 
                param = "-1";
            else if (param == null || param == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ParametersInvalid);
                return false;
            }

            // Example: "3,5" gives product types 3 and 5; an empty entry such as "3," fails
            // Int32.Parse and ends in the catch.
            string[] productTypeParams = param.Split(new char[] { ',' });
            foreach (string product in productTypeParams)
            {
                _productTypes.Add(Int32.Parse(product));
            }

            // Optional; uppercased so that it compares with the uppercase computed hash in
            // GetFileNameFromPost.
            _fileHash = Request.Params["fileHash"];
            if (_fileHash != null)
                _fileHash = _fileHash.ToUpper();

            accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["token"]);

            if (accountTokenUnEncrypted == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AuthenticationFailed);
                return false;
            }
            if (FilesHelper.GetFileExtension(_fileType) == String.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileType);                
                return false;
            }

            // Optional metadata that stays null when absent; only the background and sticker adds
            // use it.
            _designerName = Request.Params["designerName"];
            _editorName = Request.Params["editorName"];
            _categories = Request.Params["categories"];
            _tags = Request.Params["tags"];

            return true;
        }
        catch (Exception e)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e);
            }
            catch (Exception)
            {
                // squelch exception, this is just precautionary, so that we don't thrown an exception from within the loader.
            }
            return false;
        }
    }


    /// <summary>
    /// Gets the target directory and file name from FilesHelper.GetFilePath, using the global cache
    /// directory, the image prefix plus _clientID, the file type, the installation ID and _ownerID,
    /// and creates the directory when it does not exist yet. Those fields must already be set.
    /// </summary>
    private String GetUploadFilename(UserImage.UserImageTypes thisImageType)
    {
        string globalDirectory = Pilot.Access["globalCacheDirectory"];
        string localDirectory = String.Empty;
        string uploadFilename = String.Empty;

        FilesHelper.GetFilePath(globalDirectory, UserImage.GetImagePrefix(thisImageType) + _clientID, _fileType,
                                new Guid(Pilot.Access["vellevanInstallationID"]), this._ownerID,
                                out localDirectory, out uploadFilename);

        //Check that the local directory exists
        if (!System.IO.Directory.Exists(localDirectory))
        {
            System.IO.Directory.CreateDirectory(localDirectory);
        }
        return uploadFilename;
    }

    #endregion Private Methods

    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";

        try
        {
            if (!IsValidPostFormat())
            {
                try
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
                        "MDSUploadServerResource: invalid post format", System.Diagnostics.EventLogEntryType.Warning);
                }
                catch { /* ignored */}

                if (string.IsNullOrEmpty(resultXML))
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Unknown);
                return;
            }

            DALUserProject userProject = new DALUserProject();
            // Must be set before GetFileNameFromPost, because the upload path contains the owner
            // ID.
            _ownerID = accountTokenUnEncrypted.token.accountID;

            string uploadFilename = string.Empty;
            ReturnCodes errorCode = GetFileNameFromPost(ref uploadFilename);
            if (errorCode != ReturnCodes.Success)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(errorCode);
                return;
            }

            string resultString = string.Empty;
            DALMDSServerResource dalMdsResource = new DALMDSServerResource();
            XElement xmlResource = null;
            switch (_assetType)
            {
                case 0:
                    // Stops at the first product type that fails; errorCode then holds that
                    // failure for the result below.
                    foreach (int productType in _productTypes)
                    {
                        dalMdsResource.AddMDSBackground(productType, _assetType, _ownerID, _clientID, _name, uploadFilename, _fileHashMD5, _fileType, out errorCode, filesToDelete, _categories, _tags, _designerName, _editorName);
                        if (errorCode != ReturnCodes.Success)
                            break;
                    }
                    if (errorCode == ReturnCodes.Success)
                    {
                        DALBackgroundNav dalBgNav = new DALBackgroundNav();
                        VellevanX.Core.Schemas.Backgrounds.BackgroundsNavigation backNav = new VellevanX.Core.Schemas.Backgrounds.BackgroundsNavigation();
                        // Reads the background back by client ID with -1 and takes the first
                        // background of the first entry to build the Background element with its
                        // image URLs.
                        backNav.backgrounds = dalBgNav.GetBackgroundNavByID(_clientID, -1);
                        var background = backNav.backgrounds[0].background[0];
                        //build return xml
                        xmlResource = new XElement("Background",
                            new XAttribute("id", background.id),
                            new XAttribute("name", background.name),
                            new XAttribute("thumbnail", background.thumbnail),
                            new XAttribute("lowres", background.lowres),
                            new XAttribute("highres", background.highres));


                        resultString = xmlResource.ToString();

                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, resultString);
                    }
                    else
                        resultXML = ReturnCodesHelper.BuildResultXML(errorCode);
                    break;
                case 1:
                    foreach (int productType in _productTypes)
                    {
                        dalMdsResource.AddMDSThumbnail(productType, _assetType, _ownerID, _clientID, _name, uploadFilename, _fileHashMD5, _fileType, out errorCode, filesToDelete);
                        if (errorCode != ReturnCodes.Success)
                            break;
                    }
                    // The thumbnail XML is fetched only after all adds succeeded; a null result
                    // with a success code becomes SupportImageNotFound.
                    if (errorCode == ReturnCodes.Success)
                        xmlResource = dalMdsResource.GetMDSThmbnail(_clientID);
                                
                    if (xmlResource != null)
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, xmlResource.ToString());
                    else
                    {
                        if (errorCode == ReturnCodes.Success)
                            errorCode = ReturnCodes.SupportImageNotFound;

                        resultXML = ReturnCodesHelper.BuildResultXML(errorCode);
                    }
                    break;
                case 2:
                    foreach (int productType in _productTypes)
                    {
                        dalMdsResource.AddMDSSticker(productType, _assetType, _ownerID, _clientID, _name, uploadFilename, _fileHashMD5, _fileType, out errorCode, filesToDelete, _categories, _tags);
                        if (errorCode != ReturnCodes.Success)
                            break;
                    }
                    // Stickers return only the result code, with no resource XML.
                    resultXML = ReturnCodesHelper.BuildResultXML(errorCode);
                    break;
                default:
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ParametersInvalid);
                    break;
            }
            return;
        }
        catch (Exception exc)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc);
                // Gives Unknown unless _returnCode holds HttpStatus400BadRequestAltCode; building
                // the XML is itself guarded so that the catch never throws.
                resultXML = ReturnCodesHelper.BuildResultXML(_returnCode == ReturnCodes.HttpStatus400BadRequestAltCode
                                                                 ? _returnCode
                                                                 : ReturnCodes.Unknown);
            }
            catch { /* ignored */ }
            return;
        }
        finally
        {
            //  delete all temporary files
            foreach (string filename in this.filesToDelete)
            {
                try
                {
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
                catch (Exception) { /* ignored */ }
            }

            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }
}
