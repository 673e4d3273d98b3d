using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Core.Helpers;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>A file stored in S3: its key and the bucket's id.</summary>
    public struct UploadedObject
    {
        public string s3Path;
        public byte bucketID;
    }

    /// <summary>User images: their files in S3, their rows, the owners' image cache.</summary>
    public partial class DALUserImage : DALBaseDataAccessService
    {
        /// <summary>The bucket that keeps a type of user image.</summary>
        public static VellevanS3Bucket GetS3Bucket(int imageType)
        {
            return ServerDataCache.Instance.VellevanS3Bucket.Values.Single(b => b.flags == VellevanS3BucketFlags.None && b.organization == "YB" && b.imageType == imageType);
        }

        /// <summary>
        /// Stores a file of an image in the bucket of its type (the main image when imageType is null), under
        /// {prefix}{kind}/{ownerID}/{clientID}/{type prefix}{clientID}.{extension}; md5 goes along as metadata.
        /// </summary>
        public static UploadedObject UploadImageToS3(string localPath, byte[] md5, FileTypes fileType, string ownerID, Guid clientID, bool isPublic, bool isYBUpload, int? imageType)
        {
            int type = imageType ?? 0;
            VellevanS3Bucket bucket = ServerDataCache.Instance.VellevanS3Bucket.Values.Single(b => b.flags == VellevanS3BucketFlags.None
                && b.organization == (isYBUpload ? "YB" : "VX") && b.imageType == type);
            string key = FilesHelper.GetS3Path(bucket.prefix, UserImage.GetImagePrefix((UserImage.UserImageTypes)type) + clientID.ToString("N"), fileType, clientID, ownerID);
            NameValueCollection headers = new NameValueCollection
            {
                { "Content-Type", fileType == FileTypes.PNG ? "image/png" : "image/jpeg" },
                { "x-amz-meta-md5", new HashHelper().ConvertMD5ToString(md5) }
            };
            using (FileStream file = File.OpenRead(localPath))
            {
                new S3Helper(bucket.name, false, null, bucket.accessKeyID, bucket.accessSecretKey).CopyStreamToS3(file, key, 3, 0.5, isPublic, headers);
            }
            return new UploadedObject { s3Path = key, bucketID = bucket.id };
        }

        /// <summary>Registers a stored file of an image for its owner; rc is OK with the new row's key in userImagePK.</summary>
        public void RegisterNewImage(string ownerID, string clientID, string filename, string fileHash, int quality, int fileSize, int imageType,
            Guid installationID, byte bucketID, ref ReturnCodes rc, out long userImagePK, bool isYBUpload, string uploaderEmail,
            long? thirdPartyUploadProjectPK, long? userImagePKToUpdate, string imageExif = null)
        {
            userImagePK = Sql.Run("VellevanX.RegisterNewImage", new object[] { "@ownerID", ownerID.Replace("-", ""), "@clientID", Guid.Parse(clientID).ToString("N"),
                "@filename", filename, "@fileHash", fileHash, "@quality", quality, "@fileSize", fileSize, "@imageType", imageType, "@installationID", installationID,
                "@bucketID", (short)bucketID, "@isYBUpload", isYBUpload, "@uploaderEmail", uploaderEmail, "@thirdPartyUploadProjectPK", thirdPartyUploadProjectPK,
                "@userImagePKToUpdate", userImagePKToUpdate, "@imageExif", imageExif }, command =>
            {
                SqlParameter pk = command.Parameters.Add("@userImagePK", SqlDbType.BigInt);
                pk.Direction = ParameterDirection.Output;
                command.ExecuteNonQuery();
                return (long)pk.Value;
            });
            rc = ReturnCodes.OK;
        }

        /// <summary>Whether a stored file of the image with that client id (N form) has that hash.</summary>
        public static bool HasImageFile(string clientID, string fileHash)
        {
            return Sql.Scalar("SELECT 1 FROM userimages u JOIN images i ON i.pk = u.imagepk WHERE i.clientid = @clientID AND u.filehash = @fileHash LIMIT 1",
                "@clientID", clientID, "@fileHash", fileHash) != null;
        }

        /// <summary>Refreshes the owner's cached row of an image from its stored files; ImageNotFound when it has none.</summary>
        public void UpdateUserImageCache(Guid ownerID, string clientID, ref ReturnCodes rc)
        {
            rc = Sql.Exec("VellevanX.UpdateUserImageCache", "@ownerID", ownerID.ToString("N"), "@clientID", Guid.Parse(clientID).ToString("N")) > 0
                ? ReturnCodes.OK : ReturnCodes.ImageNotFound;
        }

        /// <summary>
        /// The main file of an image that the token's account holds; when it holds none, rc is ImageNotFound and the
        /// image carries only its client id.
        /// </summary>
        public UserImage GetImage(AccountToken accountToken, Guid clientID, out ReturnCodes rc)
        {
            UserImage image = null;
            Sql.Each("SELECT * FROM accountuserimages WHERE accountid = @accountID AND clientid = @clientID ORDER BY imagetype LIMIT 1",
                reader => image = UserImage.FromRecord(reader), "@accountID", accountToken.token.accountID.Replace("-", ""), "@clientID", clientID.ToString("N"));
            rc = image != null ? ReturnCodes.OK : ReturnCodes.ImageNotFound;
            return image ?? new UserImage { ClientID = clientID.ToString("N") };
        }
    }
}
