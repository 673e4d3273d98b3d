using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using VellevanX.Core.Utility;

namespace VellevanX.Core.Helpers
{
    /// <summary>
    /// One S3 bucket, at the endpoint the Pilot file names (s3ServiceURL); without keys of its own it uses the
    /// Pilot file's awsAccessKeyId and awsSecretAccessKey. Writes are tried again a number of times, a delay apart.
    /// </summary>
    public class S3Helper
    {
        private readonly string bucketName;
        private readonly AmazonS3Client client;

        public S3Helper(string bucketName, bool useHttps, RegionEndpoint region, string accessKey, string accessSecret)
        {
            this.bucketName = bucketName;
            if (string.IsNullOrEmpty(accessKey))
            {
                accessKey = Pilot.Access["awsAccessKeyId"];
                accessSecret = Pilot.Access["awsSecretAccessKey"];
            }
            AmazonS3Config config = new AmazonS3Config { ServiceURL = Pilot.Access["s3ServiceURL"], ForcePathStyle = true, UseHttp = !useHttps };
            if (region != null)
            {
                config.AuthenticationRegion = region.SystemName;
            }
            client = new AmazonS3Client(accessKey, accessSecret, config);
        }

        /// <summary>Stores a stream under a key of this bucket, with the given headers (Content-Type and others).</summary>
        public void CopyStreamToS3(Stream data, string key, int retries, double delaySeconds, bool isPublic, NameValueCollection headers)
        {
            Retry(retries, delaySeconds, () =>
            {
                data.Position = 0;
                PutObjectRequest request = new PutObjectRequest { BucketName = bucketName, Key = key, InputStream = data, AutoCloseStream = false, UseChunkEncoding = false };
                if (isPublic)
                {
                    request.CannedACL = S3CannedACL.PublicRead;
                }
                if (headers != null)
                {
                    foreach (string name in headers.AllKeys)
                    {
                        if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            request.ContentType = headers[name];
                        }
                        else
                        {
                            request.Headers[name] = headers[name];
                        }
                    }
                }
                client.PutObject(request);
            });
        }

        /// <summary>Copies a key to another; nothing when the source key is not there (no file to back up yet).</summary>
        public void CopyObject(string sourceBucket, string sourceKey, string destinationBucket, string destinationKey, int retries, double delaySeconds, bool isPublic)
        {
            try
            {
                Retry(retries, delaySeconds, () => client.CopyObject(new CopyObjectRequest
                {
                    SourceBucket = sourceBucket, SourceKey = sourceKey, DestinationBucket = destinationBucket, DestinationKey = destinationKey,
                    CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private
                }));
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
            }
        }

        public void DeleteObject(string bucket, string key, int retries, double delaySeconds)
        {
            Retry(retries, delaySeconds, () => client.DeleteObject(bucket, key));
        }

        /// <summary>A URL that reads a key of this bucket for some minutes.</summary>
        public string GetSignedURL(string key, bool useHttps, int minutes)
        {
            return client.GetPreSignedURL(new GetPreSignedUrlRequest
            {
                BucketName = bucketName, Key = key, Expires = DateTime.Now.AddMinutes(minutes), Protocol = useHttps ? Protocol.HTTPS : Protocol.HTTP
            });
        }

        /// <summary>Saves a key of this bucket to a local file; false when the bucket has no such key.</summary>
        public bool GetFileFromS3(string key, string localPath)
        {
            try
            {
                using (GetObjectResponse response = client.GetObject(bucketName, key))
                {
                    response.WriteResponseStreamToFile(localPath);
                }
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        private static void Retry(int retries, double delaySeconds, Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (AmazonS3Exception ex) when (attempt < retries && ex.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(delaySeconds));
                }
            }
        }
    }
}
