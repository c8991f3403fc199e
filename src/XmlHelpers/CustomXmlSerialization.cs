/*
 * Serializes any object to an indented XML string with no XML declaration, by pairing
 * XmlSerializer with the declaration-suppressing writer.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO;

namespace InventorUtils.XmlHelpers
{
    public class CustomXmlSerialization
    {
        public static string SerializeToString(object objectToSerialize)
        {
            XmlSerializerNamespaces xmlNameSpace = new XmlSerializerNamespaces();
            // Mapping the empty prefix to an empty namespace stops the serializer from adding its
            // default xsi and xsd declarations to the root.
            xmlNameSpace.Add("", "");

            XmlSerializer objXmlSerializer = new XmlSerializer(objectToSerialize.GetType());
            StringWriter strWriter = new StringWriter();
            XmlWriter objXmlWriter = new XmlTextWriterFormattedNoDeclaration(strWriter);

            objXmlSerializer.Serialize(objXmlWriter, objectToSerialize, xmlNameSpace);

            StringBuilder builder = strWriter.GetStringBuilder();
            return builder.ToString();
        }
    }
}
