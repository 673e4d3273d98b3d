using System.Xml.Serialization;

namespace VellevanX.Core.Schemas.RendererProject
{
    /// <summary>What a share shows: the project's rendered pages (their preview files) and how to show them.</summary>
    public class UserProjectCollateral
    {
        [XmlAttribute] public int numPages;
        [XmlAttribute] public string title;
        [XmlAttribute] public string style;
        [XmlAttribute] public string subtype;
        [XmlAttribute] public string cover;
        [XmlAttribute] public string theme;
        /// <summary>The pages' aspect ratio; when the share gives none, the project's product's.</summary>
        [XmlAttribute] public double ratio;
        [XmlIgnore] public bool ratioSpecified;
        public UserProjectCollateralItems items = new UserProjectCollateralItems();
    }

    public class UserProjectCollateralItems
    {
        [XmlElement("filename")] public string[] filename = new string[0];
    }
}
