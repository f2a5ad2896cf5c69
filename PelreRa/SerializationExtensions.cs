/*
 * Converts objects to and from XML strings with DataContractSerializer, as extension methods on
 * any value and on string.
 */
using System.Runtime.Serialization;
using System.IO;
using System.Xml;

namespace PelreRa
{
    public static class SerializationExtensions
    {
        public static string Serialize<T>(this T obj)
        {
            // Serialize uses the object's runtime type, so a derived instance writes its own
            // contract, and a null obj throws. Deserialize uses T instead, so the XML must match
            // that type's contract.
            DataContractSerializer serializer = new DataContractSerializer(obj.GetType());
            using (StringWriter sw = new StringWriter())
            using (XmlTextWriter writer = new XmlTextWriter(sw))
            {
                serializer.WriteObject(writer, obj);
                return sw.ToString();
            }
        }
        public static T Deserialize<T>(this string serialized)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (StringReader sr = new StringReader(serialized))
            using (XmlTextReader reader = new XmlTextReader(sr))
                return (T)serializer.ReadObject(reader);
        }
    }
}
