/*
 * Loads an XML file into an XmlDocument through a default XmlReader, which rejects DTDs and closes
 * the file once loading ends.
 */
using System.Xml;

namespace ObteVan.Connect.Host
{
    public static class XmlHelper
    {
        public static XmlDocument LoadXmlFromFile(string xmlFilePath)
        {
            XmlDocument xmlDocument = new XmlDocument();

            using (var reader = XmlReader.Create(xmlFilePath))
                xmlDocument.Load(reader);

            return xmlDocument;
        }

    }
}
