/*
 * Rebuilds the database records for an image whose files exist in S3 but have no rows, then adds
 * the image to a project's cache and answers in JSON. Page_Load registers PageTask as an async
 * page task, and PageTask validates the post and awaits Fix. Fix downloads the original, medium,
 * thumbnail and micro-thumbnail copies, each from the bucket configured for its image type. It
 * hashes each copy and registers it through DALUserImage, stopping at the first registration that
 * does not return OK. It then links the image to the account if needed and sends changesets to the
 * project cache, whose reply becomes resultJson.
 */
using Core.Helpers;
using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.DBContext;
using VellevanX.Core.Helpers;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class FixMissingImage : System.Web.UI.Page
{
    private Guid _clientID = Guid.Empty;
    /// <summary>
    /// Response body. Fix may set it from the project cache reply, and PageTask builds a result
    /// from the return code only while it is still empty.
    /// </summary>
    private string resultJson = String.Empty;
    private FileTypes _imageType;
    private AccountToken accountTokenUnEncrypted;
    /// <summary>
    /// Project whose cache receives the changesets; parsed from the projectPK parameter.
    /// </summary>
    private long _projectPK = 0;
    /// <summary>
    /// Section that receives the new image reference; taken from the request as posted.
    /// </summary>
    private string _sectionID = "";

    [DllImport("Kernel32.dll")]
    public static extern void QueryPerformanceCounter(ref long ticks);

    protected void Page_Load(object sender, System.EventArgs e)
    {
        // The page waits for the registered PageTask to finish before completing the request,
        // which lets Fix await the project cache call.
        RegisterAsyncTask(AsyncPageTask.Create(PageTask));
    }

    async Task PageTask()
    {
        Response.ContentType = "application/json";

        try
        {
            if (!IsValidPostFormat())
            {
                try
                {
                    Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "CheckUserImage: invalid post format", EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
                }
                catch
                {
                }

                // Keeps an InvalidToken reply set by IsValidPostFormat; only a parse failure falls
                // back to UnknownError.
                if (resultJson == String.Empty)
                    resultJson = ReturnCodesHelper.BuildResultJSON(ReturnCodes.UnknownError);
                Response.Write(resultJson);
                return;
            }

            // Fix returns OK both when the image was rebuilt and when no original was found in S3,
            // so OK alone does not mean that records were created.
            ReturnCodes returnCode = await Fix();
            if (resultJson == String.Empty)
                resultJson = ReturnCodesHelper.BuildResultJSON(returnCode);
        }
        catch (System.Exception ex)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LogEvents.EXECUTION_EVENT, 0);
                resultJson = ReturnCodesHelper.BuildResultJSON(ReturnCodes.UnknownError);
            }
            catch
            {
            }
        }
        finally
        {
            // Always runs, so the client gets resultJson whether Fix succeeded, failed or threw.
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(resultJson);
            Response.End();
        }
    }

    /// <summary>
    /// Works in a fixed order: original first, then medium, thumbnail and micro thumbnail, each
    /// from its own bucket settings. The file type found for the original, PNG or JPEG as the
    /// fallback, is reused for every smaller copy's key and temp file extension. All
    /// RegisterNewImage calls share returnCode, so the first code that is not OK ends the method
    /// before later copies and the cache update.
    /// </summary>
    private async Task<ReturnCodes> Fix()
    {
        var clientID = this._clientID;
        var bucketType = UserImage.UserImageTypes.Original;
        var fileType = FileTypes.PNG;
        var accountID = accountTokenUnEncrypted.token.accountID;

        // Object name stem: the prefix for the image type followed by the client ID as 32 hex
        // digits without dashes.
        string missingBucketSuffix = UserImage.GetImagePrefix(bucketType) + clientID.ToString("N");

        ReturnCodes returnCode = ReturnCodes.OK;

        // Find the bucket setting for the missing image type
        var missingBucketInfo = DALUserImage.GetS3Bucket(((int)bucketType));
        
        // get prefix for missing bucket with file extension png
        string missingKey = FilesHelper.GetS3Path(missingBucketInfo.prefix, missingBucketSuffix, fileType, clientID, accountID);

        // S3 client bound to the original bucket's name and credentials, taken from the bucket
        // settings.
        var amazonApi = new S3Helper(missingBucketInfo.name, false, null, missingBucketInfo.accessKeyID, missingBucketInfo.accessSecretKey);

        // get temporary file path with extension png
        string downloadFileName = System.IO.Path.GetTempFileName().Replace(".tmp", "." + FilesHelper.GetFileExtension(fileType));
        string uploadFileName = "";
        bool hasFile = false;

        // download file from s3
        hasFile = amazonApi.GetFileFromS3(missingKey, downloadFileName);

        // if the file is not found, check original bucket with file extension jpg.
        if (hasFile == false)
        {
            // Fallback that builds the key from the same stem with the JPEG file type.
            fileType = FileTypes.JPEG;
            missingKey = FilesHelper.GetS3Path(missingBucketInfo.prefix, missingBucketSuffix, fileType, clientID, accountID);
            downloadFileName = downloadFileName.Replace("." + FilesHelper.GetFileExtension(fileType), "." + FilesHelper.GetFileExtension(FileTypes.JPEG));
            hasFile = amazonApi.GetFileFromS3(missingKey, downloadFileName);
        }

        // image not found anywhere
        if (hasFile == false)
        {
            // With no original in either format, returns the initial OK without touching the
            // database or the cache, and PageTask then builds resultJson from OK.
            return returnCode;
        }

        DALUserImage dbImageHelper = new DALUserImage();
        Int64 imagePk = 0;
        // Length and MD5 hash are taken from the downloaded original before anything is
        // registered.
        FileInfo fileInfo = new FileInfo(downloadFileName);
        long fileLength = fileInfo.Length;
        HashHelper hashHelper = new HashHelper();
        byte[] fileHash = hashHelper.GetMD5HashFromFile(downloadFileName);
        // Hashes are stored as upper-case strings, the same form that CheckUserImage compares
        // against.
        String fileHashString = hashHelper.ConvertMD5ToString(fileHash).ToUpper();

        // Registers the original with quality 100, its byte length converted to Int32, the
        // original image type, a new GUID and the bucket ID. returnCode is updated by reference.
        dbImageHelper.RegisterNewImage(accountID, clientID.ToString("N"), missingKey, fileHashString, 100, Convert.ToInt32(fileLength), (int)bucketType,
            Guid.NewGuid(), missingBucketInfo.id, ref returnCode, out imagePk, true, null, null, null);

        // return if it fails to register original to database
        if (returnCode != ReturnCodes.OK)
        {
            return returnCode;
        }

        // Each copy gets a new temp file, with the .tmp suffix from GetTempFileName swapped for
        // the chosen image extension.
        uploadFileName = Path.GetTempFileName().Replace(".tmp", "." + FilesHelper.GetFileExtension(fileType));
        // get clientID and put item to medium bucket
        string mediumSuffix = UserImage.GetImagePrefix(UserImage.UserImageTypes.Medium) + clientID.ToString("N");
        // missingBucketInfo is reused for each type, so from here on it holds the medium bucket,
        // and the next registration passes that bucket's ID.
        missingBucketInfo = DALUserImage.GetS3Bucket((int)UserImage.UserImageTypes.Medium);
        var mediumKey = FilesHelper.GetS3Path(missingBucketInfo.prefix, mediumSuffix, fileType, clientID, accountID);

        amazonApi = new S3Helper(missingBucketInfo.name, false, null, missingBucketInfo.accessKeyID, missingBucketInfo.accessSecretKey);
        amazonApi.GetFileFromS3(mediumKey, uploadFileName);

        // The medium copy's pixel size is what the cache changeset records as the image width and
        // height. The image is disposed in finally so that the temp file is released.
        System.Drawing.Image thumbnail = System.Drawing.Image.FromFile(uploadFileName);
        int thumbnailWidth;
        int thumbnailHeight;
        // get thumnail width and height
        try
        {
            thumbnailWidth = thumbnail.Width;
            thumbnailHeight = thumbnail.Height;
        }
        finally
        {
            if (thumbnail != null)
                thumbnail.Dispose();
        }

        fileLength = new FileInfo(uploadFileName).Length;
        // Name of the original's temp file, captured before fileInfo is reassigned; it is sent as
        // the file name in the add-image changeset.
        string remoteFileName = fileInfo.Name;
        fileHash = hashHelper.GetMD5HashFromFile(uploadFileName);
        fileHashString = hashHelper.ConvertMD5ToString(fileHash).ToUpper();

        dbImageHelper.RegisterNewImage(accountID, clientID.ToString("N"), mediumKey, fileHashString, 100, Convert.ToInt32(fileLength), (int)UserImage.UserImageTypes.Medium,
            Guid.NewGuid(), missingBucketInfo.id, ref returnCode, out imagePk, true, null, null, null);

        // return if failde to register
        if (returnCode != ReturnCodes.OK)
        {
            return returnCode;
        }

        uploadFileName = Path.GetTempFileName().Replace(".tmp", "." + FilesHelper.GetFileExtension(fileType));
        // get clientID and put item to thumbnail bucket
        string thumbnailSuffix = UserImage.GetImagePrefix(UserImage.UserImageTypes.Thumbnail) + clientID.ToString("N");
        // Same steps as the medium copy, using the thumbnail bucket settings and image type.
        missingBucketInfo = DALUserImage.GetS3Bucket((int)UserImage.UserImageTypes.Thumbnail);
        string thumbnailKey = FilesHelper.GetS3Path(missingBucketInfo.prefix, thumbnailSuffix, fileType, clientID, accountID);

        amazonApi = new S3Helper(missingBucketInfo.name, false, null, missingBucketInfo.accessKeyID, missingBucketInfo.accessSecretKey);
        amazonApi.GetFileFromS3(thumbnailKey, uploadFileName);

        fileInfo = new FileInfo(uploadFileName);
        fileLength = fileInfo.Length;
        fileHash = hashHelper.GetMD5HashFromFile(uploadFileName);
        fileHashString = hashHelper.ConvertMD5ToString(fileHash).ToUpper();

        dbImageHelper.RegisterNewImage(accountID, clientID.ToString("N"), thumbnailKey, fileHashString, 100, Convert.ToInt32(fileLength), (int)UserImage.UserImageTypes.Thumbnail,
            Guid.NewGuid(), missingBucketInfo.id, ref returnCode, out imagePk, true, null, null, null);

        // return if it fails to register
        if (returnCode != ReturnCodes.OK)
        {
            return returnCode;
        }

        uploadFileName = Path.GetTempFileName().Replace(".tmp", "." + FilesHelper.GetFileExtension(fileType));
        // get clientID and put item to micro thumbnail bucket
        string microThumbnailSuffix = UserImage.GetImagePrefix(UserImage.UserImageTypes.MicroThumbnail) + clientID.ToString("N");
        // Same steps again for the micro thumbnail, the last copy before the account link and the
        // cache update.
        missingBucketInfo = DALUserImage.GetS3Bucket((int)UserImage.UserImageTypes.MicroThumbnail);
        string microThumbnailkey = FilesHelper.GetS3Path(missingBucketInfo.prefix, microThumbnailSuffix, fileType, clientID, accountID);

        amazonApi = new S3Helper(missingBucketInfo.name, false, null, missingBucketInfo.accessKeyID, missingBucketInfo.accessSecretKey);
        amazonApi.GetFileFromS3(microThumbnailkey, uploadFileName);

        fileInfo = new FileInfo(uploadFileName);
        fileLength = fileInfo.Length;
        fileHash = hashHelper.GetMD5HashFromFile(uploadFileName);
        fileHashString = hashHelper.ConvertMD5ToString(fileHash).ToUpper();

        dbImageHelper.RegisterNewImage(accountID, clientID.ToString("N"), microThumbnailkey, fileHashString, 100, Convert.ToInt32(fileLength), (int)UserImage.UserImageTypes.MicroThumbnail,
            Guid.NewGuid(), missingBucketInfo.id, ref returnCode, out imagePk, true, null, null, null);

        // return if it fails to register
        if (returnCode != ReturnCodes.OK)
        {
            return returnCode;
        }

        // Links the account to the image row for this client ID if that link does not exist yet.
        // When several rows share the client ID, the first one returned is used.
        using (var dc = VellevanXDataContext.GetInstance())
        {
            var imageInfo = dc.Images.Where(x => x.clientID == clientID.ToString("N"));
            if (imageInfo.Count() > 0)
            {
                var image = imageInfo.ToList()[0];
                var hasAccountImage = dc.AccountImages.Any(x => x.accountID == accountID && x.imagePK == image.pk);

                // if the account matching record don't exist, insert it.
                if (hasAccountImage == false)
                {
                    var accountImage = new AccountImage();
                    // The stored accountID has its dashes removed.
                    accountImage.accountID = accountID.Replace("-", "");
                    accountImage.imagePK = image.pk;
                    dc.AccountImages.InsertOnSubmit(accountImage);
                    dc.SubmitChanges();
                }
            }
        }

        // Two changesets go to the project cache in order: one that adds the image with its name
        // and medium-copy size, then one that places a reference to it in the posted section.
        List<object> changesets = new List<object>();

        // Create the changesets for inserting the image into the project's cache.
        Object changesetAddImage = ProjectCache.GetChangesetAddImage(Request.Params["clientID"], remoteFileName,
                thumbnailWidth, thumbnailHeight, "", "", null, "n");
        changesets.Add(changesetAddImage);

        // The raw clientID parameter is passed here rather than the parsed GUID, so the cache
        // receives the ID in the form the client sent.
        Object changesetAddImageRef = ProjectCache.GetChangesetAddImageRef(Request.Params["clientID"], _sectionID, null);
        changesets.Add(changesetAddImageRef);

        // The cache reply replaces resultJson, so PageTask sends it instead of a result built from
        // returnCode.
        resultJson = await ProjectCache.SendChangesets(_projectPK, changesets.ToArray());

        return returnCode;
    }

    /// <summary>
    /// Returns false when clientID or projectPK does not parse, which is logged, or when tokenData
    /// cannot be decrypted, in which case resultJson carries InvalidToken.
    /// </summary>
    private bool IsValidPostFormat()
    {
        try
        {
            _clientID = Guid.Parse(Request.Params["clientID"]);
            _projectPK = Int64.Parse(Request.Params["projectPK"]);
            _sectionID = Request.Params["sectionID"];
            accountTokenUnEncrypted = Account.GetDecryptedToken(Request.Params["tokenData"]);
            if (accountTokenUnEncrypted == null)
            {
                resultJson = ReturnCodesHelper.BuildResultJSON(ReturnCodes.InvalidToken);
                return false;
            }

            return true;
        }
        catch (System.Exception e)
        {
            try
            {
                Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e, (int)LogEvents.EXECUTION_EVENT, 0);
            }
            catch
            {
            }

            return false;
        }
    }

    protected override void OnInit(EventArgs e)
    {
        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
    }
}
