/*
 * Receives an uploaded image as a page thumbnail and returns an Image element holding its URL.
 * Page_Load only registers ProcessUploadAsync as a page async task. That task runs
 * IsValidPostFormat, works out the owner from a temporary account ID or the token, and checks
 * project ownership when a project ID was given. It then saves and MD5-checks the file through
 * GetFileNameFromPost and stores it with DALMDSServerResource.AddImageThumbnail. On success it
 * awaits a page-thumb changeset through SendChangesets before the finally deletes the temporary
 * files and writes resultXML.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using System.Xml.XPath;

using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using VellevanX.Core.DataAccessServices;



public class UploadImageThumbnail : System.Web.UI.Page
{
    #region Private Properties

    /// <summary>
    /// Stays -1 unless projectID parses; a positive value turns on the ownership check, and the
    /// value is also the project the changeset goes to.
    /// </summary>
    private long _projectID = -1;
    /// <summary>
    /// The client ID exactly as sent, used for the changeset; _clientID holds its hyphenated Guid
    /// form for paths and the result XML.
    /// </summary>
    private string _clientIDParam;
    private string _clientID = String.Empty;
    private string _fileHash = String.Empty;
    private string resultXML = String.Empty;
    private ReturnCodes _returnCode = ReturnCodes.Unknown;
    private FileTypes _fileType;
    private byte[] _fileHashMD5;
    private ArrayList filesToDelete = new ArrayList();
    private AccountToken accountTokenUnEncrypted;
    private int _fileSize;
    /// <summary>
    /// Set from tempAccountID in IsValidPostFormat or from the token in ProcessUploadAsync, and may
    /// then be replaced by the project's owner.
    /// </summary>
    private string _ownerID = String.Empty; // User ID of project.
    #endregion

    #region Private Methods

    /// <summary>
    /// Wraps a single page-thumb changeset for the raw client ID and the image URL in an array,
    /// sends it for _projectID and returns ProjectCache's string result.
    /// </summary>
    private async Task<string> SendChangesets(String imageURL)
    {
        List<Object> changesets = new List<Object>();
        Object changesetUpdatePageThumb = ProjectCache.GetChangesetUpdatePageThumb(_clientIDParam, imageURL);
        changesets.Add(changesetUpdatePageThumb);
        return await ProjectCache.SendChangesets(_projectID, changesets.ToArray(), "");
    }

    /// <summary>
    /// Same save-then-hash flow: a missing "fileChunk" part gives RequestFilenameInvalid, the saved
    /// file is registered for deletion before hashing, and a differing supplied hash gives
    /// FileHashMismatch.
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
                "UploadImageThumbnail: Hash file mismatch. Calculated: <"
                + calculatedMD5 + "> Received: <"
                + _fileHash + ">",
                System.Diagnostics.EventLogEntryType.Warning);
            return ReturnCodes.FileHashMismatch;
        }

        return ReturnCodes.Success;
    }

    private bool IsValidPostFormat()
    {
        try
        {
            _clientIDParam = string.Empty;
            _clientIDParam = Request.Params["clientID"];
            if (_clientIDParam == null || _clientIDParam == string.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ProjectClientIDInvalid);
                return false;
            }
            // Guid.ToString() with no format gives the hyphenated form.
            _clientID = new Guid(Request.Params["clientID"]).ToString();
            if (_fileHash != null)
                _fileHash = _fileHash.ToUpper();



            // Uses the "token" form or query parameter, or else "tokenData" from any request
            // collection.
            accountTokenUnEncrypted = Account.GetDecryptedToken((Request.Params["token"] ?? Request["tokenData"]));
            if (accountTokenUnEncrypted == null)
            {
                // if authentication failed, and no temp account (a GUID of no registered account), then return an error.
                if (String.IsNullOrEmpty(Request["tempAccountID"]) || new Account().GetAccountByID(Request["tempAccountID"]))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AuthenticationFailed);
                    return false;
                }
                // if authentication failed but the client supplied a temp account ID, then we use that for authentication.
                else _ownerID = Request["tempAccountID"];
            }
            if (FilesHelper.GetFileExtension(_fileType) == String.Empty)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidFileType);                
                return false;
            }
            // projectID is optional; a missing or unparsable value leaves -1 and skips the
            // ownership check.
            try
            {
                _projectID = Int64.Parse(Request.Params["projectID"]);
            }
            catch (Exception)
            { }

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
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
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

    /// <summary>
    /// Processing runs in ProcessUploadAsync, so the response is written when that task finishes,
    /// not at the end of this method.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        // Create async task to process the request.
        RegisterAsyncTask(AsyncPageTask.Create(ProcessUploadAsync));
    }
private async Task ProcessUploadAsync()
{
    Response.ContentType = "text/xml";

    try
    {
        if(!IsValidPostFormat())
        {
            // A parse failure inside IsValidPostFormat leaves resultXML empty, which falls back to
            // Unknown here.
            if (string.IsNullOrEmpty(resultXML))
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Unknown);
            return;
        }

        DALUserProject userProject = new DALUserProject();
        // An empty owner becomes null so that ?? falls back to the token's account ID; the token
        // is read only when no temporary owner was set.
        _ownerID = _ownerID == string.Empty ? null : _ownerID;
        _ownerID = _ownerID ?? accountTokenUnEncrypted.token.accountID;

        if(_projectID > 0)
        {
            string projectGUID = string.Empty;
            // The current owner goes in by value and _ownerID may be overwritten by reference
            // before the upload path is built; a false result ends with Unknown.
            if(!userProject.GetUserProjectOwner(_projectID, _ownerID,
                ref _ownerID, ref projectGUID))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Unknown);
                return;
            }
        }

        string uploadFilename = string.Empty;
        ReturnCodes errorCode = GetFileNameFromPost(ref uploadFilename);
        if(errorCode != ReturnCodes.Success)
        {
            resultXML = ReturnCodesHelper.BuildResultXML(errorCode);
            return;
        }

        string resultString = string.Empty;
        DALMDSServerResource dalMdsResource = new DALMDSServerResource();
        // Returns the stored image URL and reports success or failure through errorCode.
        string imageUrl = dalMdsResource.AddImageThumbnail(_ownerID, _clientID,
            _projectID.ToString(), uploadFilename,
            _fileHashMD5, _fileType, out errorCode);

        if(errorCode == ReturnCodes.Success)
        {
            XElement xmlResource = new XElement("Image", new XAttribute("id", _clientID), new XAttribute("url", imageUrl));
            resultString = xmlResource.ToString();
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, resultString);

            // Send the changeset and wait before proceeding
            await SendChangesets(imageUrl);
        }
        else resultXML = ReturnCodesHelper.BuildResultXML(errorCode);
    }
    catch(Exception exc)
    {
        try
        {
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", exc);
            resultXML = ReturnCodesHelper.BuildResultXML(_returnCode == ReturnCodes.HttpStatus400BadRequestAltCode
                ? _returnCode
                : ReturnCodes.Unknown);
        }
        catch { /* ignored */ }
    }
    finally
    {
        // delete all temporary files
        foreach (string filename in this.filesToDelete)
        {
            // Delete errors are ignored so that the response below is always written.
            try
            {
                if(File.Exists(filename))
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
