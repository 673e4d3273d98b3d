using System.Data;

namespace VellevanX.Core.Objects
{
    /// <summary>A stored file of a user image: its client id, quality, hash and path (bucket/key in S3).</summary>
    public partial class UserImage
    {
        /// <summary>The files kept of an image; the two spellings are the same sizes.</summary>
        public enum UserImageTypes
        {
            Original = 0, Normal = 0,
            Medium = 1, TYPE_BASE_XL_SIZE = 1,
            Thumbnail = 2, TYPE_preview = 2,
            MicroThumbnail = 3, TYPE_THUMB = 3
        }

        public long ID { get; set; }
        public string ClientID { get; set; }
        public int Quality { get; set; }
        public string FileHash { get; set; }
        public string FilePath { get; set; }

        /// <summary>The prefix of the file name of a type of image.</summary>
        public static string GetImagePrefix(UserImageTypes imageType)
        {
            switch (imageType)
            {
                case UserImageTypes.Medium: return "xl_";
                case UserImageTypes.Thumbnail: return "m_";
                case UserImageTypes.MicroThumbnail: return "t_";
                default: return "";
            }
        }

        /// <summary>The image of a row of the accountuserimages view.</summary>
        internal static UserImage FromRecord(IDataRecord row)
        {
            return new UserImage
            {
                ID = (long)row["userimagepk"], ClientID = (string)row["clientid"],
                Quality = (int)row["quality"], FileHash = row["filehash"] as string, FilePath = (string)row["filepath"]
            };
        }
    }
}
