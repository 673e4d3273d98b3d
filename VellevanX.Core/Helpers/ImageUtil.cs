using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Core.Helpers
{
    /// <summary>Resizing and saving of uploaded images (System.Drawing).</summary>
    public static class ImageUtil
    {
        /// <summary>Whether a stream holds a TIFF image (its first bytes "II*\0" or "MM\0*"); the stream's position stays.</summary>
        public static bool IsTiff(Stream stream)
        {
            long position = stream.Position;
            byte[] head = new byte[4];
            stream.Position = 0;
            int read = stream.Read(head, 0, 4);
            stream.Position = position;
            return read == 4 && ((head[0] == 0x49 && head[1] == 0x49 && head[2] == 0x2A && head[3] == 0)
                                 || (head[0] == 0x4D && head[1] == 0x4D && head[2] == 0 && head[3] == 0x2A));
        }

        /// <summary>A copy of an image drawn at a size; keepResolution keeps its dots per inch (for print).</summary>
        public static Image ResizeImage(Image image, Size size, bool highQuality, bool keepResolution)
        {
            Bitmap resized = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(resized))
            {
                graphics.InterpolationMode = highQuality ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
                graphics.SmoothingMode = highQuality ? SmoothingMode.HighQuality : SmoothingMode.Default;
                graphics.PixelOffsetMode = highQuality ? PixelOffsetMode.HighQuality : PixelOffsetMode.Default;
                graphics.DrawImage(image, 0, 0, resized.Width, resized.Height);
            }
            if (keepResolution && image.HorizontalResolution > 0 && image.VerticalResolution > 0)
            {
                resized.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            }
            return resized;
        }

        /// <summary>The size scaled down, keeping its proportions, so that neither side exceeds maxDimension.</summary>
        public static Size LimitDimensions(Size size, int maxDimension)
        {
            int longer = Math.Max(size.Width, size.Height);
            if (longer <= maxDimension)
            {
                return size;
            }
            double scale = (double)maxDimension / longer;
            return new Size(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
        }

        /// <summary>Saves an image in a format (a JPEG at a quality); overwrite false keeps a file that is already there.</summary>
        public static bool SaveImage(Image image, string path, ImageFormat format, int quality, bool overwrite)
        {
            if (!overwrite && File.Exists(path))
            {
                return false;
            }
            if (format.Guid != ImageFormat.Jpeg.Guid)
            {
                image.Save(path, format);
                return true;
            }
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                image.Save(path, codec, parameters);
            }
            return true;
        }
    }
}
