/*
 * Reads a deployment manifest XML file, exposing the version attribute of its root deployment
 * element and the name attribute of each files/file element, and keeps the parsed document's text
 * so Save can write it out again.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ObteVan.Connect.Host
{
    internal class DeploymentManifest
    {
        private string _version = string.Empty;
        private List<string> _files = new List<string>();
        private string _xml = string.Empty;

        public string Version
        {
            get { return _version; }
        }

        public List<string> Files
        {
            get { return _files; }
        }

        public void Load(string filePath)
        {
            // Resetting here keeps a second Load from appending file names to the previous list.
            _version = string.Empty;
            _files = new List<string>();

            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities or DTDs named in the file are not fetched while
            // loading.
            doc.XmlResolver = null;

            doc.Load(filePath);
            _xml = doc.OuterXml;

            // The path is relative to the document node, so only a root element named deployment
            // matches.
            XmlNode deploymentNode = doc.SelectSingleNode("deployment");

            if (deploymentNode == null)
            {
                throw new System.Exception("Deployment node was not found.");
            }

            // A missing version attribute throws a NullReferenceException here.
            _version = deploymentNode.Attributes["version"].InnerText;

            foreach (XmlNode node in deploymentNode.SelectNodes("files/file"))
            {
                _files.Add(node.Attributes["name"].InnerText);
            }
        }

        public void Save(string file)
        {
            File.WriteAllText(file, _xml);
        }
    }
}
