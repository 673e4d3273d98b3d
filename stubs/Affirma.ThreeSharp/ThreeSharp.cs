// Stand-in for the Affirma.ThreeSharp S3 library, which can't be had here: only the members the pages call,
// handing the work to AWSSDK.S3 at the endpoint of the appSetting S3ServiceURL (the S3 stand-in).
using System;
using System.Configuration;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace Affirma.ThreeSharp
{
    public class ThreeSharpException : Exception
    {
        public ThreeSharpException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

namespace Affirma.ThreeSharp.Wrapper
{
    public class ThreeSharpWrapper
    {
        private readonly AmazonS3Client client;

        public ThreeSharpWrapper(string awsAccessKeyId, string awsSecretAccessKey)
        {
            client = new AmazonS3Client(awsAccessKeyId, awsSecretAccessKey,
                new AmazonS3Config { ServiceURL = ConfigurationManager.AppSettings["S3ServiceURL"], ForcePathStyle = true });
        }

        /// <summary>Stores a text as an object.</summary>
        public void AddStringObject(string bucketName, string keyName, string data, bool isPublic)
        {
            Put(new PutObjectRequest { BucketName = bucketName, Key = keyName, ContentBody = data }, isPublic);
        }

        /// <summary>Stores a file as an object; its MD5 hash, when given, is checked by S3.</summary>
        public void AddFileObject(string bucketName, string keyName, string localfile, bool isPublic, byte[] md5Hash, int retries)
        {
            Put(new PutObjectRequest { BucketName = bucketName, Key = keyName, FilePath = localfile,
                MD5Digest = md5Hash == null ? null : Convert.ToBase64String(md5Hash) }, isPublic);
        }

        private void Put(PutObjectRequest request, bool isPublic)
        {
            request.UseChunkEncoding = false;
            if (isPublic)
            {
                request.CannedACL = S3CannedACL.PublicRead;
            }
            try
            {
                client.PutObject(request);
            }
            catch (AmazonServiceException ex)
            {
                throw new ThreeSharpException(ex.Message, ex);
            }
        }
    }
}
