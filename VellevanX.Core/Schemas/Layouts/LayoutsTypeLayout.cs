namespace VellevanX.Core.Schemas.Layouts
{
    /// <summary>A layout of the Layouts schema: the page type it applies to, its wells and captions.</summary>
    public class LayoutsTypeLayout
    {
        public string applyTo;
        public LayoutsTypeLayoutGraphicItem[] GraphicItems;
        public LayoutsTypeLayoutCaptionItem[] CaptionItems;
    }

    /// <summary>A well (photo frame) of a layout, 1-based.</summary>
    public class LayoutsTypeLayoutGraphicItem
    {
        public int pageIndex;
        public float positionX, positionY, width, height, rotation;
        public int whiteBorder, shadow;
        public string maskShape;
    }

    /// <summary>A caption of a layout, 0-based; justification Near, Center, Far or Justify; style Bold or Regular.</summary>
    public class LayoutsTypeLayoutCaptionItem
    {
        public int pageIndex;
        public float captionLocationX, captionLocationY, captionWidth, captionHeight, captionFontSize;
        public string captionFontName, captionFontColor, captionJustification, captionFontStyle;
    }
}
