/*
 * Checks downloaded update content against the update configuration. VerifyManifest requires
 * exactly one XML Signature element and accepts it if the RSA public key of a configured
 * certificate validates it, trying the primary first. VerifyModules requires the folder to hold as
 * many files as the manifest lists and compares the SHA-256 hash of each listed file with the
 * Base64 hash in the manifest. Both methods report failure by throwing, and DeploymentUpdater
 * handles that according to the signature checking mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ObteVan.Connect.Host.AutoUpdate
{
    internal sealed class UpdateVerifier : IUpdateVerifier
    {
        public void VerifyManifest(string manifestFilePath, string publicKeyBase64EncodedPrimary,
            string publicKeyBase64EncodedSecondary)
        {
            if (string.IsNullOrWhiteSpace(manifestFilePath))
            {
                throw new ArgumentException("Manifest file path is not provided.", nameof(manifestFilePath));
            }

            if (string.IsNullOrWhiteSpace(publicKeyBase64EncodedPrimary) &&
                string.IsNullOrWhiteSpace(publicKeyBase64EncodedSecondary))
            {
                throw new ArgumentException("No public keys are provided in the update configuration.");
            }

            XmlDocument manifestXmlDocument = XmlHelper.LoadXmlFromFile(manifestFilePath);
            XmlNodeList xmlNodes = manifestXmlDocument.GetElementsByTagName("Signature");
            
            if (xmlNodes.Count == 0)
            {
                throw new ApplicationException("Signature node not found in the manifest file.");
            }

            // A second Signature element anywhere in the document fails verification, even when
            // the first one is valid.
            if (xmlNodes.Count > 1)
            {
                throw new ApplicationException("Multiple signature nodes found in the manifest file.");
            }

            var manifestSignatureXmlElement = (XmlElement) xmlNodes[0];

            var signedXml = new SignedXml(manifestXmlDocument);
            // The signature element is loaded in the context of the full manifest document, so its
            // references are resolved against that document.
            signedXml.LoadXml(manifestSignatureXmlElement);

            foreach (X509Certificate2 certificate in GetCertificates(publicKeyBase64EncodedPrimary, 
                publicKeyBase64EncodedSecondary))
            {
                // Only the certificate's RSA key is used; the certificate chain and validity dates
                // are not checked here.
                if (signedXml.CheckSignature(certificate.GetRSAPublicKey()))
                {
                    return;
                }
            }

            throw new ApplicationException("The manifest signature is not valid. Signature details: " +
                                           manifestSignatureXmlElement.OuterXml + ".");
        }

        public void VerifyModules(string modulesPath, IDeploymentManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(modulesPath))
            {
                throw new ArgumentException("Modules directory path is not provided.", nameof(modulesPath));
            }

            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            string[] moduleFilePaths = Directory.GetFiles(modulesPath);
            // For example, a manifest listing three files and a folder holding four fails here,
            // before any hash is computed.
            if (moduleFilePaths.Length != manifest.Files.Count) 
            {
                throw new ApplicationException($"The number of files in the directory {modulesPath} - {moduleFilePaths.Length} "
                    + $"that does not match the number of files in the deployment manifest - {manifest.Files.Count}.");
            }

            // One SHA256 instance is reused for every file, and ComputeHash reads each stream to
            // its end.
            using (SHA256 sha256 = SHA256.Create())
            {
                foreach (FileInfo fileInfo in manifest.Files) 
                {
                    using (FileStream fileStream = File.OpenRead(Path.Combine(modulesPath, fileInfo.Name)))
                    {
                        if (!sha256.ComputeHash(fileStream).SequenceEqual( 
                            Convert.FromBase64String(fileInfo.Sha256)))
                        {
                            throw new ApplicationException("Sha256 hash of the file " + fileInfo.Name + 
                                " does not match the hash in the deployment manifest.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields one certificate per non-blank key, primary first, so the secondary is
        /// decoded only when the primary fails to validate the signature.
        /// </summary>
        private static IEnumerable<X509Certificate2> GetCertificates(string publicKeyBase64EncodedPrimary,
            string publicKeyBase64EncodedSecondary)
        {
            if (!string.IsNullOrWhiteSpace(publicKeyBase64EncodedPrimary))
            {
                yield return new X509Certificate2(Convert.FromBase64String(publicKeyBase64EncodedPrimary));
            }

            if (!string.IsNullOrWhiteSpace(publicKeyBase64EncodedSecondary))
            {
                yield return new X509Certificate2(Convert.FromBase64String(publicKeyBase64EncodedSecondary));
            }
        }
    }
}
