/*
 * Reads a deployment manifest into a version string and a list of file names with SHA-256 values,
 * and keeps the raw XML text so that Save writes back exactly what was read. Load must run before
 * the properties or Save return anything but empty values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Policy;
using ObteVan.Connect.Host.Http;
using ObteVan.Connect.Host.Shared;
using System.Xml;
using ObteVan.Connect.Host.LocalizeResources;

namespace ObteVan.Connect.Host.AutoUpdate
{
    internal sealed class DeploymentManifest : IDeploymentManifest
    {
        public string Version
        {
            get
            {
                return _version;
            }
        }

        public ICollection<FileInfo> Files
        {
            get
            {
                return _files;
            }
        }

        public void Load(string filePath)
        {
            _version = string.Empty;
            _files = new List<FileInfo>();
            var xml = new XmlDocument();
            xml.Load(filePath);

            // The raw text is stored before validation, so calling Save after a failed Load still
            // writes the document that was read.
            _xml = xml.OuterXml;
            // The path is relative to the document, so deployment must be the root element.
            var deploymentNode = xml.SelectSingleNode("deployment");
            if (deploymentNode == null)
            {
                throw new Exception("Deployment node was not found.");                
            }

            // If the version or a name attribute is missing, the indexer returns null and this
            // throws. A missing sha256 attribute becomes an empty string instead.
            _version = deploymentNode.Attributes["version"].InnerText;

            var fileNodes = deploymentNode.SelectNodes("files/file");
            foreach (XmlNode fileNode in fileNodes)
            {
                _files.Add(new FileInfo(name: fileNode.Attributes["name"].InnerText, sha256: fileNode.Attributes["sha256"]?.InnerText ?? string.Empty));
            }
        }

        public void Save(string file)
        {
            File.WriteAllText(file, _xml);
        }

        private string _version = string.Empty;
        private List<FileInfo> _files = new List<FileInfo>();
        private string _xml = string.Empty;
    }
}
