using System;
using System.Xml.Serialization;
using VellevanX.Core.Schemas.UserProject;

namespace VellevanX.Core.Schemas.PublishedUserProject
{
    /// <summary>A stored version of a project (the published one, or one just recovered) and its content.</summary>
    public class PublishedUserProject
    {
        [XmlAttribute] public long projectID;
        [XmlAttribute] public string clientID;
        [XmlAttribute] public string versionID;
        [XmlAttribute] public int versionNumber;
        [XmlAttribute] public string name;
        [XmlAttribute] public int projectXMLVersion;
        [XmlAttribute] public DateTime published;
        [XmlIgnore] public bool publishedSpecified;
        /// <summary>The client already holds this version: the project is left out.</summary>
        [XmlAttribute] public bool upToDate;
        public Project Project;
    }
}
