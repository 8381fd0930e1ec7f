// Stand-in for the maker's utility library: XML (de)serialisation.
using System.IO;
using System.Xml.Serialization;

namespace Belrabex.Utilities
{
    public static class XMLSerialize
    {
        public static T FromXMLToObject<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T) serializer.Deserialize(reader);
            }
        }
    }
}
