/*
 * Publishes a gzip-compressed layout XML file and a JSON file derived from it to a bucket through
 * S3Helper, keeping the previous file recoverable. Publish fetches the XML from the TypeLayouts
 * page on the same server and uploads it to a temporary key. It then backs the live key up to an
 * -Old key, copies the temporary key over the live key, and builds the JSON with
 * GetFormattedLayoutJSON, which has a conversion URL read the new live file. If the copy or the
 * JSON step fails, the backup is copied back; the temporary key is deleted afterwards either way.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Net;
using System.Security.Policy;
using System.Text;
using System.Web;
using VellevanX.Core.Helpers;
using VellevanX.Core.Utility;

namespace Server.Services.Layouts
{
    public class LayoutHelper
    {
        /// <summary>
        /// Appends path, unencoded, to the configured ConvertXMLLayoutsURL and returns the whole
        /// response body. Any failure is written to the event log and becomes a null return instead
        /// of an exception.
        /// </summary>
        internal static String GetFormattedLayoutJSON(string path)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Pilot.Access["ConvertXMLLayoutsURL"] + "?path=" + path);
                request.Method = "GET";
                request.ContentType = "text/xml; charset=utf-8";
                request.KeepAlive = false;
                request.Accept = "*/*";
                string result = "";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    result = reader.ReadToEnd();
                return result;
            }
            catch (Exception ex)
            {
                VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
            }
            return null;
        }

        /// <summary>
        /// request supplies the URL whose host and query string are reused to fetch the XML, and
        /// sourcePage is the page name in that URL to swap for TypeLayouts. typeId and version
        /// build the keys: typeId 5 and version 2 give metadata/Layouts5V2.xml, its -Old and -Temp
        /// variants, and metadata/Layouts5V2.json. Errors before the try propagate unchanged, and
        /// later ones are wrapped in ApplicationException.
        /// </summary>
        internal static void Publish(HttpRequest request, string sourcePage, string typeId, string version)
        {
            string bucket = Pilot.Access["MDSBucket"];
            // String.Replace changes every occurrence of sourcePage in the URL. The query string,
            // carrying type and version, passes unchanged to TypeLayouts.
            var url = request.Url.OriginalString.Replace(sourcePage, "TypeLayouts");
            var wr = WebRequest.Create(url);
            var wresp = wr.GetResponse();
            var respStream = wresp.GetResponseStream();
            var reader = new StreamReader(respStream);
            var layoutXML = reader.ReadToEnd();
            reader.Close();
            wresp.Close();
            var s3Helper = new S3Helper(bucket, false, null, Pilot.Access["awsMDSAccessKeyId"], Pilot.Access["awsMDSSecretAccessKey"]);
            var ms = new MemoryStream();
            var encoder = new UTF8Encoding();
            // leaveOpen true keeps ms usable after the GZipStream is disposed. Disposing writes
            // the final gzip data, which is why ms is rewound only after the using block.
            using (var compressStream = new GZipStream(ms, CompressionMode.Compress, true))
            {
                var bytes = encoder.GetBytes(layoutXML);
                compressStream.Write(bytes, 0, bytes.Length);
                compressStream.Flush();
            }
            ms.Position = 0;
            var newFileName = "metadata/Layouts" + typeId + "V" + version + ".xml";
            var oldFileName = "metadata/Layouts" + typeId + "V" + version + "-Old.xml";
            var tempFileName = "metadata/Layouts" + typeId + "V" + version + "-Temp.xml";
            //json
            var jsonFilename = "metadata/Layouts" + typeId + "V" + version + ".json";
            var splitHeaders = new System.Collections.Specialized.NameValueCollection();
            var json_splitHeaders = new System.Collections.Specialized.NameValueCollection();
            
            // These headers mark the stored body as gzip XML and let caches keep it for 600
            // seconds; the JSON set differs only in content type.
            splitHeaders.Add("content-encoding", "gzip");
            splitHeaders.Add("content-type", "application/xml");
            splitHeaders.Add("Cache-Control", "public,max-age=600,s-maxage=600");
            json_splitHeaders.Add("content-encoding", "gzip");
            json_splitHeaders.Add("content-type", "application/json");
            json_splitHeaders.Add("Cache-Control", "public,max-age=600,s-maxage=600");
            
            // Uploading to a temporary key first means the live key is only ever replaced by a
            // bucket-side copy of a complete upload.
            s3Helper.CopyStreamToS3(ms, tempFileName, 3, 30, true, splitHeaders);

            // Backs up the live file before it is overwritten. This runs before the try, so a
            // failure here propagates without the revert below or the temporary-key deletion.
            s3Helper.CopyObject(bucket, newFileName, bucket, oldFileName, 3, 30, false);
            
            try
            {
                s3Helper.CopyObject(bucket, tempFileName, bucket, newFileName, 3, 30, true);

                try
                {
                    // The JSON is generated from the file now at the live key, read back by URL on
                    // the bucket host. A null return from GetFormattedLayoutJSON makes
                    // encoder.GetBytes throw ArgumentNullException, which the catch reports as a
                    // JSON failure.
                    string layoutJson = GetFormattedLayoutJSON("http://" + bucket + "/" + newFileName);

                    var jsonMS = new MemoryStream();
                    using (var jsoncompressStream = new GZipStream(jsonMS, CompressionMode.Compress, true))
                    {
                        var jsonbytes = encoder.GetBytes(layoutJson);
                        jsoncompressStream.Write(jsonbytes, 0, jsonbytes.Length);
                        jsoncompressStream.Flush();
                    }
                    jsonMS.Position = 0;

                    s3Helper.CopyStreamToS3(jsonMS, jsonFilename, 3, 30, true, json_splitHeaders);
                }
                catch (Exception ex)
                {
                    // Rethrowing lets the outer catch restore the previous file. This exception
                    // becomes the inner exception of the one thrown there.
                    throw new System.ApplicationException("Failed to write the JSON layout file.", ex);
                }
            }
            catch (Exception e)
            {
                // Revert the new layout file as the type layout copy or its JSON file failed.
                s3Helper.CopyObject(bucket, oldFileName, bucket, newFileName, 3, 30, true);
                // The backup is removed only after it has been copied back over the live key.
                s3Helper.DeleteObject(bucket, oldFileName, 3, 30);
                throw new System.ApplicationException("Failed to replace the old layout file.", e);
            }
            finally
            {
                // Runs on both success and failure, so once the backup step has succeeded the
                // temporary key is deleted in every case.
                s3Helper.DeleteObject(bucket, tempFileName, 3, 30);
            }
        }
    }
}
