using System.Xml.Serialization;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.Schemas.RendererJob
{
    /// <summary>A render job as the render servers read it: the job, the order line and images it renders, the project.</summary>
    public class RendererJob
    {
        [XmlAttribute] public long jobID;
        /// <summary>O an order line, W a web preview, F a finalized project, P a proof.</summary>
        [XmlAttribute] public string type;
        [XmlAttribute] public string status;
        [XmlAttribute] public string userID;
        [XmlAttribute] public string clientID;
        [XmlAttribute] public string versionID;
        [XmlAttribute] public int projectXMLVersion;
        public RendererJobOrder order;
        public Project Project;
    }

    public class RendererJobOrder
    {
        [XmlAttribute] public string orderNumber;
        [XmlAttribute] public int orderLine;
        [XmlArrayItem("image")] public RendererJobImage[] images;
    }

    public class RendererJobImage
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public bool isServerResource;
        [XmlAttribute] public string path;
    }
}
