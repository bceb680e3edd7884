/*
 * Converts between XDocument and typed objects through XmlSerializer, so each type's Xml
 * attributes decide the element names.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Dalrotia.SoftwareUpdater.Patch.Entities.Helpers
{
    public static class SerializationHelper
    {
        public static T Deserialize<T>(XDocument doc)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            // Reading starts at the root element, so a document with no root fails here.
            using (XmlReader reader = doc.Root.CreateReader())
            {
                return (T) xmlSerializer.Deserialize(reader);
            }
        }

        public static XDocument Serialize<T>(T value)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            XDocument doc = new XDocument();

            // The writer has to be disposed before doc is returned so that its output is flushed
            // into the document.
            using (XmlWriter writer = doc.CreateWriter())
                xmlSerializer.Serialize(writer, value);

            return doc;
        }
    }
}
