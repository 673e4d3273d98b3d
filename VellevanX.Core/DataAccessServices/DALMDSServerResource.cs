/*
 * Uploads design-tool images to the S3 bucket flagged GlobalDirectoryRead and records each one as
 * a serverresources row through the VellevanX.SaveServerResource procedure. Each Add method first
 * stores the file, plus any resized JPEG copies, with Store and StoreCopy, then passes the
 * resulting urls to Save. The row is therefore written only after every upload call returns. Reads
 * go back to serverresources: thumbnails use assettype 1, and DALBackgroundNav reads backgrounds
 * with assettype 0, one entry per product type.
 */
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Core.Helpers;
using VellevanX.Core.Helpers;
using VellevanX.Core.Schemas.Backgrounds;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>
    /// Server resources of the design tool (backgrounds, thumbnails, stickers, by product type) and the page
    /// thumbnails of projects: their files in the public images bucket, their rows in serverresources.
    /// </summary>
    public partial class DALMDSServerResource : DALBaseDataAccessService
    {
        /// <summary>
        /// Asset type recorded for project page thumbnails; the queries below read 0 for
        /// backgrounds and 1 for thumbnails.
        /// </summary>
        private const int PageThumbnail = 3;

        /// <summary>Stores a project's page thumbnail; answers its url.</summary>
        public string AddImageThumbnail(string ownerID, string clientID, string projectID, string localFile, byte[] md5, FileTypes fileType, out ReturnCodes rc)
        {
            string url = Store(localFile, "thumbnails/" + projectID + "/" + clientID, fileType);
            // Page thumbnails have no product type, so -1 is stored, and they carry no name,
            // copies, categories or credits.
            Save(clientID, PageThumbnail, -1, ownerID, null, projectID, url, null, null, md5, null, null, null, null);
            rc = ReturnCodes.Success;
            return url;
        }

        /// <summary>Stores a background with its low-resolution and thumbnail copies, for a product type.</summary>
        public void AddMDSBackground(int productType, int assetType, string ownerID, string clientID, string name, string localFile, byte[] md5, FileTypes fileType,
            out ReturnCodes rc, ArrayList filesToDelete, string categories, string tags, string designerName, string editorName)
        {
            string key = "mds/backgrounds/" + clientID + "/";
            // Arguments are evaluated left to right, so the high-resolution upload happens before
            // the 1024 and 150 pixel copies are made and uploaded. The original keeps its file
            // type, while the copies are always JPEG.
            Save(clientID, assetType, productType, ownerID, name, null, Store(localFile, key + "highres", fileType), StoreCopy(localFile, key + "lowres", 1024, filesToDelete),
                StoreCopy(localFile, key + "thumbnail", 150, filesToDelete), md5, categories, tags, designerName, editorName);
            rc = ReturnCodes.Success;
        }

        public void AddMDSThumbnail(int productType, int assetType, string ownerID, string clientID, string name, string localFile, byte[] md5, FileTypes fileType,
            out ReturnCodes rc, ArrayList filesToDelete)
        {
            // Thumbnails are stored as given with no resized copy, so filesToDelete receives
            // nothing here.
            Save(clientID, assetType, productType, ownerID, name, null, Store(localFile, "mds/thumbnails/" + clientID, fileType), null, null, md5, null, null, null, null);
            rc = ReturnCodes.Success;
        }

        /// <summary>Stores a sticker with a thumbnail copy.</summary>
        public void AddMDSSticker(int productType, int assetType, string ownerID, string clientID, string name, string localFile, byte[] md5, FileTypes fileType,
            out ReturnCodes rc, ArrayList filesToDelete, string categories, string tags)
        {
            string key = "mds/stickers/" + clientID + "/";
            // A sticker gets only a 150 pixel thumbnail copy, and the low-resolution slot stays
            // null.
            Save(clientID, assetType, productType, ownerID, name, null, Store(localFile, key + "sticker", fileType), null,
                StoreCopy(localFile, key + "thumbnail", 150, filesToDelete), md5, categories, tags, null, null);
            rc = ReturnCodes.Success;
        }

        /// <summary>&lt;Thumbnail id name url productTypes/&gt; of a thumbnail resource; null when there is none.</summary>
        public XElement GetMDSThmbnail(string clientID)
        {
            // There is one row per product type the thumbnail is registered for. Name and url come
            // from the lowest product type's row, and productTypes joins all of them; rows for
            // types 2 and 5 give productTypes 2,5.
            DataRowCollection rows = Sql.Table("SELECT name, url, producttype FROM serverresources WHERE clientid = @clientID AND assettype = 1 ORDER BY producttype", "@clientID", clientID).Rows;
            return rows.Count == 0 ? null : new XElement("Thumbnail", new XAttribute("id", clientID), new XAttribute("name", rows[0][0]),
                new XAttribute("url", rows[0][1]), new XAttribute("productTypes", string.Join(",", rows.Cast<DataRow>().Select(r => r[2]))));
        }

        private void Save(string clientID, int assetType, int productType, string ownerID, string name, string projectID, string url, string lowresUrl,
            string thumbnailUrl, byte[] md5, string categories, string tags, string designerName, string editorName)
        {
            // The md5 bytes are stored in @hash as the string HashHelper makes of them.
            Sql.Exec("VellevanX.SaveServerResource", "@clientID", clientID, "@assetType", assetType, "@productType", productType, "@ownerID", ownerID,
                "@name", name, "@projectID", projectID, "@url", url, "@lowres", lowresUrl, "@thumbnail", thumbnailUrl,
                "@hash", new HashHelper().ConvertMD5ToString(md5), "@categories", categories, "@tags", tags, "@designer", designerName, "@editor", editorName);
        }

        /// <summary>Stores a file, readable by all, in the public images bucket under key.extension; answers its url.</summary>
        internal static string Store(string localFile, string key, FileTypes fileType)
        {
            // Single throws unless exactly one cached bucket has flags equal to
            // GlobalDirectoryRead alone.
            VellevanS3Bucket bucket = ServerDataCache.Instance.VellevanS3Bucket.Values.Single(b => b.flags == VellevanS3BucketFlags.GlobalDirectoryRead);
            // The full key is the bucket prefix, then the given key, then a dot and the extension
            // FilesHelper gives for the file type.
            key = bucket.prefix + key + "." + FilesHelper.GetFileExtension(fileType);
            using (FileStream file = File.OpenRead(localFile))
            {
                // The file is streamed from disk. The Content-Type is image/png only for PNG and
                // image/jpeg for every other file type.
                new S3Helper(bucket.name, false, null, bucket.accessKeyID, bucket.accessSecretKey).CopyStreamToS3(file, key, 3, 0.5, true,
                    new System.Collections.Specialized.NameValueCollection { { "Content-Type", fileType == FileTypes.PNG ? "image/png" : "image/jpeg" } });
            }
            return Pilot.Access["s3ServiceURL"] + "/" + bucket.name + "/" + key;
        }

        /// <summary>Stores a JPEG copy of an image no larger than maxDimension; answers its url.</summary>
        private static string StoreCopy(string localFile, string key, int maxDimension, ArrayList filesToDelete)
        {
            // The copy sits next to the original, so photo.png with 150 gives photo.png_150.jpg.
            // It is listed for deletion before it exists, so the caller still cleans it up if
            // resizing fails.
            string copy = localFile + "_" + maxDimension + ".jpg";
            filesToDelete.Add(copy);
            // LimitDimensions gets the source size and maxDimension. The resized image is saved as
            // JPEG at quality 90 and then uploaded as a JPEG.
            using (Image image = Image.FromFile(localFile))
            using (Image resized = ImageUtil.ResizeImage(image, ImageUtil.LimitDimensions(image.Size, maxDimension), true, false))
            {
                ImageUtil.SaveImage(resized, copy, ImageFormat.Jpeg, 90, true);
            }
            return Store(copy, key, FileTypes.JPEG);
        }
    }

    /// <summary>The backgrounds of the design tool as the editors navigate them.</summary>
    public class DALBackgroundNav : DALBaseDataAccessService
    {
        /// <summary>A background by id, one navElement a product type (-1: all product types).</summary>
        public navElement[] GetBackgroundNavByID(string clientID, int productType)
        {
            // A productType of -1 makes the @productType = -1 test true, so every product type is
            // returned. Each row becomes a navElement holding one background with its three urls,
            // all under the same client id.
            return Sql.Table("SELECT producttype, name, thumbnailurl, lowresurl, url FROM serverresources " +
                    "WHERE clientid = @clientID AND assettype = 0 AND (@productType = -1 OR producttype = @productType) ORDER BY producttype", "@clientID", clientID, "@productType", productType)
                .Rows.Cast<DataRow>().Select(r => new navElement
                {
                    productType = (int)r[0],
                    background = new[] { new b_background { id = clientID, name = (string)r[1], thumbnail = (string)r[2], lowres = (string)r[3], highres = (string)r[4] } }
                }).ToArray();
        }
    }
}
