using System;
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

        /// <summary>As FromXML(xml); with validate, a node T does not know makes it throw too.</summary>
        public static T FromXML<T>(string xml, bool validate)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            if (validate)
            {
                serializer.UnknownNode += (sender, e) => throw new InvalidOperationException("Unknown node <" + e.Name + "> at line " + e.LineNumber);
            }
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
