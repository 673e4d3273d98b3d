using System.IO;
using System.Xml.Serialization;

namespace VellevanX.Core.Schemas
{
    public static class XMLValidator
    {
        /// <summary>The object an XML document describes; throws when the document does not fit T.</summary>
        public static T FromXML<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
