// Stand-in for Aurigma Graphics Mill, which can't be had here: the members the pages call to bring a photo to sRGB
// colours (its bitmap, colour profiles and colour management), doing the work with Magick.NET (Little CMS inside).
using System;
using ImageMagick;

namespace Aurigma.GraphicsMill
{
    public enum ColorSpace { Rgb, Cmyk, Grayscale, Other }

    /// <summary>An ICC colour profile.</summary>
    public class ColorProfile
    {
        internal readonly IColorProfile Profile;

        internal ColorProfile(IColorProfile profile)
        {
            Profile = profile;
        }

        public string Description => Profile.Description;

        public ColorSpace ColorSpace
        {
            get
            {
                switch (Profile.ColorSpace)
                {
                    case ImageMagick.ColorSpace.sRGB:
                    case ImageMagick.ColorSpace.RGB: return ColorSpace.Rgb;
                    case ImageMagick.ColorSpace.CMYK: return ColorSpace.Cmyk;
                    case ImageMagick.ColorSpace.Gray: return ColorSpace.Grayscale;
                    default: return ColorSpace.Other;
                }
            }
        }

        public static ColorProfile FromSrgb()
        {
            return new ColorProfile(ColorProfiles.SRGB);
        }
    }

    public class PixelFormat
    {
        /// <summary>More than 8 bits a channel.</summary>
        public bool IsExtended { get; internal set; }
    }

    /// <summary>Converts a bitmap's pixels from its profile (sRGB when it has none) to the destination profile.</summary>
    public class ColorManagement
    {
        private readonly Bitmap bitmap;

        internal ColorManagement(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public ColorProfile DestinationProfile { get; set; }

        public Transforms.ColorManagementEngine ColorManagementEngine { get; set; }

        public void Convert(ColorSpace colorSpace, bool hasAlpha, bool extended)
        {
            if (colorSpace != ColorSpace.Rgb || DestinationProfile == null)
            {
                throw new NotSupportedException("conversion to " + colorSpace);
            }
            bitmap.Image.TransformColorSpace(bitmap.ColorProfile?.Profile ?? ColorProfiles.SRGB, DestinationProfile.Profile);
            if (!hasAlpha)
            {
                bitmap.Image.HasAlpha = false;
            }
        }
    }

    /// <summary>An image read from a file.</summary>
    public class Bitmap : IDisposable
    {
        internal readonly MagickImage Image;

        public Bitmap(string fileName)
        {
            Image = new MagickImage(fileName);
            ColorManagement = new ColorManagement(this);
        }

        /// <summary>The embedded profile (null when none); setting one tags the pixels with it, unconverted.</summary>
        public ColorProfile ColorProfile
        {
            get
            {
                IColorProfile profile = Image.GetColorProfile();
                return profile == null ? null : new ColorProfile(profile);
            }
            set
            {
                Image.RemoveProfile("icc");
                Image.SetProfile(value.Profile);
            }
        }

        public ColorManagement ColorManagement { get; }

        public bool HasAlpha => Image.HasAlpha;

        public PixelFormat PixelFormat => new PixelFormat { IsExtended = Image.Depth > 8 };

        public void Save(string fileName)
        {
            Image.Write(fileName);
        }

        public void Dispose()
        {
            Image.Dispose();
        }
    }
}

namespace Aurigma.GraphicsMill.Transforms
{
    public enum ColorManagementEngine { LittleCms }
}
