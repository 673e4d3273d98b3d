using System;

namespace VellevanX.Core.VO
{
    /// <summary>An image with all its stored files (bucket/key), as an owner's image cache keeps it.</summary>
    public class TotalImage
    {
        public string ClientID;
        public string FilePath;
        public string LargePath;
        public string PreviewPath;
        public string ThumbnailPath;
        public string FileHash;
        public int Quality;
        public int FileSize;
        public DateTime Updated;
    }
}
