using System;
using System.IO;

namespace VellevanX.Core.Utility
{
    /// <summary>The kinds of files the clients upload.</summary>
    public enum FileTypes
    {
        JPEG,
        PNG,
        TIFF,
        LOG,
        Project,
        ClientProject,
        NEW_PROJECT_UPLOAD
    }

    public static class Constants
    {
        public const string EXT_LOG = "log";
    }

    /// <summary>Where uploaded files are kept: by kind, account and installation, in the cache folder and in S3.</summary>
    public static class FilesHelper
    {
        public static string GetFileExtension(FileTypes fileType)
        {
            switch (fileType)
            {
                case FileTypes.LOG: return Constants.EXT_LOG;
                case FileTypes.JPEG: return "jpg";
                case FileTypes.PNG: return "png";
                case FileTypes.TIFF: return "tif";
                case FileTypes.Project:
                case FileTypes.ClientProject:
                case FileTypes.NEW_PROJECT_UPLOAD: return "xml";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// The folder {baseDirectory}{kind}/{accountID}/{installationID}/ and the file's path in it; a name without an
        /// extension gets the kind's.
        /// </summary>
        public static void GetFilePath(string baseDirectory, string fileName, FileTypes fileType, Guid installationID, string accountID, out string folderPath, out string filePath)
        {
            folderPath = Path.Combine(baseDirectory, fileType.ToString(), accountID, installationID.ToString("N")) + Path.DirectorySeparatorChar;
            filePath = folderPath + fileName + (Path.HasExtension(fileName) || GetFileExtension(fileType) == "" ? "" : "." + GetFileExtension(fileType));
        }

        /// <summary>The S3 key {prefix}{kind}/{accountID}/{installationID}/{fileName}.{extension}.</summary>
        public static string GetS3Path(string prefix, string fileName, FileTypes fileType, Guid installationID, string accountID)
        {
            return prefix + fileType + "/" + accountID + "/" + installationID.ToString("N") + "/" + fileName + "." + GetFileExtension(fileType);
        }
    }
}
