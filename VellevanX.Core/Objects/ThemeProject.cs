using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Data.SqlClient;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    /// <summary>The products a design can be made for, by client type id.</summary>
    public enum ProductTypes
    {
        ImageBookSquare = 101,
        ImageCard = 102,
        ImageBookWide = 103,
        VellevanSquare = 104,
        VellevanWide = 105
    }

    /// <summary>The sizes the image server keeps of an image: backgrounds of a product, or uploads.</summary>
    public enum VellevanImageType
    {
        Background512, Background1024, Background1500, _512_, _1024_, _1500_
    }

    /// <summary>
    /// A design made from an editor project: its pages, their wells and captions, and the images they use. Pages,
    /// wells, images and captions register themselves with the design when they are made.
    /// </summary>
    public class ThemeProject
    {
        private readonly List<ProjectImage> images = new List<ProjectImage>();
        internal readonly List<ProjectPage> pages = new List<ProjectPage>();
        internal readonly List<ProjectCaption> captions = new List<ProjectCaption>();

        public ThemeFont DefaultFont { get; } = new ThemeFont();
        public IEnumerable<ProjectImage> Images { get { return images; } }
        public IEnumerable<ProjectImage> BackgroundImages { get { return images.Where(i => i.Well is BackgroundWell); } }
        public IEnumerable<ProjectImage> WellImages { get { return images.Where(i => i.Well is PageWell); } }
        public IEnumerable<ProjectPage> Pages { get { return pages; } }
        public IEnumerable<ProjectCaption> Captions { get { return captions; } }

        public string Name { get; set; }
        public string UserProjectClientID { get; set; }
        public int ClientTypeID { get; set; }
        public string DesignCategory { get; set; }
        public int? LayoutCategory { get; set; }
        public bool IsFixed { get; set; }
        public bool IsBacker { get; set; }
        public ProjectImage DesignPreview { get; set; }

        public bool IsCard { get { return ClientTypeID == (int)ProductTypes.ImageCard; } }
        public bool IsBook { get { return ClientTypeID != (int)ProductTypes.ImageCard; } }

        /// <summary>Cards have backers (their back side), named "… - backer" in the editor.</summary>
        public bool IsBackerType { get { return IsCard; } }

        internal void Register(ProjectImage image)
        {
            images.Add(image);
        }
    }

    /// <summary>A design's default font; its style is Regular, Bold, Italic or Bold Italic.</summary>
    public class ThemeFont
    {
        public string FontFace { get; set; }
        public float FontSize { get; set; }
        public int FontColor { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }

        public string FontStyle
        {
            get { return IsBold ? (IsItalic ? "Bold Italic" : "Bold") : (IsItalic ? "Italic" : "Regular"); }
        }
    }

    /// <summary>A page of a design (type P for pages, C for a book's cover parts, 0-based index).</summary>
    public class ProjectPage
    {
        private readonly List<PageWell> wells = new List<PageWell>();

        public ProjectPage(ThemeProject theme, char pageType, short pageIndex)
        {
            Theme = theme;
            PageType = pageType;
            PageIndex = pageIndex;
            theme.pages.Add(this);
        }

        internal ThemeProject Theme { get; }
        public char PageType { get; }
        public short PageIndex { get; }
        public string LayoutID { get; set; }
        public bool IsRepeatable { get; set; }
        public BackgroundWell Background { get; internal set; }
        public IEnumerable<PageWell> Wells { get { return wells; } }

        /// <summary>The page's well of that index, made when it has none yet.</summary>
        public PageWell GetWell(byte index)
        {
            PageWell well = wells.FirstOrDefault(w => w.WellIndex == index);
            if (well == null)
            {
                wells.Add(well = new PageWell(this, index));
            }
            return well;
        }
    }

    /// <summary>A place of a page that holds an image.</summary>
    public abstract class ImageWell
    {
        protected ImageWell(ProjectPage page)
        {
            Page = page;
        }

        public ProjectPage Page { get; }
        public ProjectImage ImageAsset { get; internal set; }
    }

    public class BackgroundWell : ImageWell
    {
        public BackgroundWell(ProjectPage page) : base(page)
        {
            page.Background = this;
        }
    }

    /// <summary>A well of a page; its border is "color|thickness" as the editor's Border filter gives it.</summary>
    public class PageWell : ImageWell
    {
        internal PageWell(ProjectPage page, byte index) : base(page)
        {
            WellIndex = index;
        }

        public short WellIndex { get; }
        public string Border { get; set; }

        public int? BorderColor
        {
            get { int color; return int.TryParse(BorderPart(0), out color) ? color : (int?)null; }
        }

        public float? BorderThickness
        {
            get { float thickness; return float.TryParse(BorderPart(1), NumberStyles.Float, CultureInfo.InvariantCulture, out thickness) ? thickness : (float?)null; }
        }

        private string BorderPart(int part)
        {
            string[] parts = (Border ?? "").Split('|');
            return part < parts.Length ? parts[part] : null;
        }
    }

    /// <summary>An image of a design: its image server guid and urls; made for a well, it fills it and joins the design's images.</summary>
    public class ProjectImage
    {
        public ProjectImage(string guid, string originalUrl, string imageName, string thumbnailUrl)
        {
            GuidString = guid;
            OriginalUrl = originalUrl;
            ImageName = imageName;
            ThumbnailUrl = thumbnailUrl;
        }

        public ProjectImage(string guid, string originalUrl, string imageName, string workUrl, string thumbnailUrl, string fileName, ImageWell well)
            : this(guid, originalUrl, imageName ?? (fileName == null ? null : System.IO.Path.GetFileNameWithoutExtension(fileName)), thumbnailUrl)
        {
            WorkUrl = workUrl;
            Well = well;
            if (well != null)
            {
                well.ImageAsset = this;
                well.Page.Theme.Register(this);
            }
        }

        public string GuidString { get; set; }
        public string ImageGuid { get { return GuidString; } }
        public string ImageName { get; set; }
        public string OriginalUrl { get; set; }
        public string WorkUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public bool IsInMDS { get; set; }
        public bool IsServerAsset { get; set; }
        public ImageWell Well { get; }
    }

    /// <summary>A caption of a design's page (0-based index), with its text and font.</summary>
    public class ProjectCaption
    {
        private string text, fontFace, fontStyle, justification;
        private float? fontSize;
        private int? fontColor;

        public ProjectCaption(ProjectPage page, byte index)
        {
            Page = page;
            CaptionIndex = index;
            page.Theme.captions.Add(this);
        }

        public ProjectPage Page { get; }
        public byte CaptionIndex { get; }

        /// <summary>Reads an editor caption: text, fontFamily, fontSize, fontColor, fontAlignment, isBold, isItalic.</summary>
        public void ParseXml(XmlNode caption)
        {
            string Value(string name) { return caption.SelectSingleNode("descendant::" + name)?.InnerText; }
            text = Value("text");
            fontFace = Value("fontFamily");
            float size;
            fontSize = float.TryParse(Value("fontSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out size) ? size : (float?)null;
            int color;
            fontColor = int.TryParse(Value("fontColor"), out color) ? color : (int?)null;
            justification = Value("fontAlignment");
            fontStyle = new ThemeFont { IsBold = Value("isBold") == "true", IsItalic = Value("isItalic") == "true" }.FontStyle;
        }

        /// <summary>Stores the caption on its page of a theme; false when the page's layout has no caption of that index.</summary>
        public bool AddCaptionToDB(string themeID)
        {
            return new DBHelper("default", "default").GetQueryRowCount("AddCaptionToTheme", new List<SqlParameter>
            {
                DBHelper.NewParameter("@themePK", themeID), DBHelper.NewParameter("@pageType", Page.PageType),
                DBHelper.NewParameter("@pageIndex", Page.PageIndex), DBHelper.NewParameter("@captionIndex", (short)CaptionIndex),
                DBHelper.NewParameter("@captionText", text), DBHelper.NewParameter("@fontPK", fontFace), DBHelper.NewParameter("@fontSize", fontSize),
                DBHelper.NewParameter("@fontStyle", fontStyle), DBHelper.NewParameter("@fontColor", fontColor),
                DBHelper.NewParameter("@justification", justification)
            }, 60) > 0;
        }
    }
}
