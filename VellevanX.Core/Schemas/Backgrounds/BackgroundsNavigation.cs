using System.Xml.Serialization;

namespace VellevanX.Core.Schemas.Backgrounds
{
    /// <summary>&lt;BackgroundsNavigation&gt;&lt;backgrounds&gt;&lt;navElement&gt;&lt;background&gt;…</summary>
    public class BackgroundsNavigation
    {
        [XmlArrayItem("navElement")]
        public navElement[] backgrounds;
    }

    /// <summary>The backgrounds of one product type.</summary>
    public class navElement
    {
        [XmlAttribute]
        public int productType;

        [XmlElement("background")]
        public b_background[] background;
    }

    /// <summary>A background: its id, name and the urls of its three sizes.</summary>
    public class b_background
    {
        public string id;
        public string name;
        public string thumbnail;
        public string lowres;
        public string highres;
    }
}
