/*
 * Describes the S3 buckets the services store files in and caches them in ServerDataCache. They
 * are read once from s3buckets into a dictionary keyed by bucket id: the first get runs the query,
 * and later gets return the same dictionary.
 */
using System;
using System.Collections.Generic;
using VellevanX.Core.DataAccessServices;
using S3Bucket = Core.Helpers.VellevanS3Bucket;

namespace Core.Helpers
{
    /// <summary>
    /// Values may be combined, but Store picks the bucket whose flags equal GlobalDirectoryRead
    /// exactly.
    /// </summary>
    [Flags]
    public enum VellevanS3BucketFlags
    {
        None = 0,
        GlobalDirectoryRead = 1
    }

    /// <summary>An S3 bucket the services store files in (table s3buckets).</summary>
    public class VellevanS3Bucket
    {
        public byte id;
        public string name;
        public string prefix;
        public string accessKeyID;
        public string accessSecretKey;
        public string organization;
        public VellevanS3BucketFlags flags;
        public int? imageType;
    }

    public partial class ServerDataCache
    {
        private Dictionary<byte, S3Bucket> buckets;

        /// <summary>The S3 buckets by id, read once from the database.</summary>
        public Dictionary<byte, S3Bucket> VellevanS3Bucket
        {
            get
            {
                if (buckets == null)
                {
                    // The map is filled in a local and assigned only after every row is read. A
                    // failed read therefore leaves buckets null, and the next get retries.
                    Dictionary<byte, S3Bucket> read = new Dictionary<byte, S3Bucket>();
                    Sql.Each("SELECT bucketid, name, prefix, accesskeyid, accesssecretkey, organization, flags, imagetype FROM s3buckets", reader =>
                    {
                        // bucketid is read as a 16-bit integer and narrowed to byte; with
                        // duplicate ids, the last row wins.
                        byte id = (byte)reader.GetInt16(0);
                        read[id] = new S3Bucket
                        {
                            id = id, name = reader.GetString(1), prefix = reader.GetString(2), accessKeyID = reader.GetString(3),
                            accessSecretKey = reader.GetString(4), organization = reader.GetString(5), flags = (VellevanS3BucketFlags)reader.GetInt32(6),
                            imageType = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7)
                        };
                    });
                    buckets = read;
                }
                return buckets;
            }
        }
    }
}
