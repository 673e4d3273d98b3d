using System.Xml;
using System.Xml.Serialization;

namespace VellevanX.Core.Schemas.UserProject
{
    /// <summary>
    /// A project as the editor writes it: &lt;Project id type style cover name version&gt; with its pages and images.
    /// What the server does not read is kept as it came (Any, AnyAttr), so a project goes back out whole.
    /// </summary>
    [XmlRoot("Project")]
    public class Project
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string name;
        [XmlAttribute] public int type;
        [XmlAttribute] public int style;
        [XmlAttribute] public string cover;
        /// <summary>The version of the project XML's format.</summary>
        [XmlAttribute] public int version;
        public ProjectPages pages;
        public ProjectImages images;
        [XmlAnyElement] public XmlElement[] Any;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
    }

    public class ProjectPages
    {
        [XmlElement("page")] public ProjectPagesPage[] page = new ProjectPagesPage[0];
    }

    public class ProjectPagesPage
    {
        [XmlAttribute] public string id;
        [XmlAnyElement] public XmlElement[] Any;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
    }

    public class ProjectImages
    {
        [XmlElement("image")] public ProjectImagesImage[] image = new ProjectImagesImage[0];
    }

    /// <summary>An image the project uses: a user image by its client id, or a server resource (background...).</summary>
    public class ProjectImagesImage
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public bool isServerResource;
        [XmlAttribute] public string path;
        [XmlAnyElement] public XmlElement[] Any;
        [XmlAnyAttribute] public XmlAttribute[] AnyAttr;
    }
}
