/*
 * Fakes shared by the updater tests. UpdateServerFolder answers the downloader's calls from files
 * under a temporary folder, counts each path asked for, and can write the update configuration and
 * publish a one-module deployment with an XML-signed manifest. TestConfiguration points the host
 * at a fresh program folder, at the fake's endpoint and at a short check interval.
 * RecordingHandler stands under HttpClient to capture audit posts or to fail them. Test
 * parallelization is turned off for the whole assembly because tests share process-wide state such
 * as MemoryCache.Default and environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ObteVan.Connect.Host.Http;
using ObteVan.Connect.Host.Shared;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObteVan.Connect.Host.Tests
{
    /// <summary>
    /// A folder served as the update server: a URI's path names a file below it. It publishes
    /// signed deployments and counts the requests for each path.
    /// </summary>
    internal sealed class UpdateServerFolder : IHttpDownloader
    {
        public const string Endpoint = "https://connect.obtevanonline.example/api/autoupdate";
        private const string Location = "https://connect.obtevanonline.example/deployment/";
        /// <summary>
        /// Loaded once for all tests from TestData with an empty password; Exportable lets Publish
        /// take its RSA private key to sign manifests.
        /// </summary>
        public static readonly X509Certificate2 Signer = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "signing.pfx"), "", X509KeyStorageFlags.Exportable);

        /// <summary>
        /// Each instance gets its own new random folder, so tests never see each other's published
        /// files.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Keyed by the URI's absolute path, for example "/api/autoupdate", so requests with the
        /// same path but other hosts count together.
        /// </summary>
        public readonly Dictionary<string, int> Requests = new Dictionary<string, int>();

        public void DownloadFile(Uri uri, string targetFile) => File.Copy(Serve(uri), targetFile, true);

        public string DownloadXmlText(Uri uri) => File.ReadAllText(Serve(uri));

        private string Serve(Uri uri)
        {
            // Downloads may come from the updater's own thread while a test reads the counts.
            lock (Requests)
            {
                // A path not yet requested leaves count at 0, so its first request stores 1.
                Requests.TryGetValue(uri.AbsolutePath, out int count);
                Requests[uri.AbsolutePath] = count + 1;
            }
            // The leading slash is trimmed because Path.Combine would otherwise treat the path as
            // rooted and drop Root. Uri has already resolved dot segments, so "/deployment/../x"
            // arrives here as "/x" and maps to Root/x.
            return Path.Combine(Root, uri.AbsolutePath.TrimStart('/'));
        }

        /// <summary>Mode "old" writes the old form, with Value only.</summary>
        public void WriteUpdateConfiguration(string mode)
        {
            // The new form carries Location, the checking mode and the signer's certificate as
            // base64 of its raw bytes; the old form carries only Value.
            WriteUpdateConfigurationXml(mode == "old"
                ? $"<UpdateConfiguration><Value>{Location}</Value></UpdateConfiguration>"
                : $"<UpdateConfiguration><Location>{Location}</Location><SignatureCheckingMode>{mode}</SignatureCheckingMode>"
                  + $"<PublicKeyBase64EncodedPrimary>{Convert.ToBase64String(Signer.RawData)}</PublicKeyBase64EncodedPrimary></UpdateConfiguration>");
        }

        public void WriteUpdateConfigurationXml(string xml)
        {
            Directory.CreateDirectory(Path.Combine(Root, "api"));
            // Stored at Root/api/autoupdate, so a request for the Endpoint path "/api/autoupdate"
            // finds it.
            File.WriteAllText(Path.Combine(Root, "api", "autoupdate"), xml);
        }

        /// <summary>
        /// Publishes one module with the given content. Tamper "module" serves other bytes than the
        /// manifest's sha256; "manifest" changes the manifest after signing.
        /// </summary>
        public void Publish(string version, string content, string tamper = null)
        {
            var deployment = Directory.CreateDirectory(Path.Combine(Root, "deployment")).FullName;
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            // The digest is taken over the intended bytes before any tampering, so with tamper
            // "module" the served file is these bytes plus one zero byte and no longer matches the
            // manifest's sha256.
            var sha256 = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(bytes));
            File.WriteAllBytes(Path.Combine(deployment, "module.dll"), tamper == "module" ? bytes.Concat(new byte[] { 0 }).ToArray() : bytes);

            var manifest = new XmlDocument();
            manifest.LoadXml($"<deployment version=\"{version}\"><files><file name=\"module.dll\" sha256=\"{sha256}\"/></files></deployment>");
            var signedXml = new SignedXml(manifest) { SigningKey = Signer.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // An empty reference URI with the enveloped transform signs the whole document except
            // the Signature element that is appended to it.
            var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            manifest.DocumentElement.AppendChild(manifest.ImportNode(signedXml.GetXml(), true));
            // The attribute is added after ComputeSignature, so the document digest no longer
            // matches what was signed.
            if (tamper == "manifest")
            {
                manifest.DocumentElement.SetAttribute("tampered", "true");
            }
            manifest.Save(Path.Combine(deployment, "Deployment.manifest"));
        }
    }

    /// <summary>A temporary program folder and a short check interval.</summary>
    internal sealed class TestConfiguration : IConfiguration
    {
        /// <summary>
        /// Only the path is chosen here; the folder exists once
        /// EnsureApplicationDataDirectoryExists has been called.
        /// </summary>
        public readonly string ProgramFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public string ConfigFileName => "ObteVan.Connect.Host.exe.config";

        public void EnsureApplicationDataDirectoryExists() => Directory.CreateDirectory(ProgramFolder);

        public string GetBinDirectory() => Path.Combine(ProgramFolder, "Bin");

        public string GetDeploymentManifestFile() => Path.Combine(ProgramFolder, "Deployment.manifest");

        public string GetAutoUpdateApiEndpoint() => UpdateServerFolder.Endpoint;

        public string GetAuditApiEndpoint() => "https://connect.obtevanonline.example/api/audit";

        public bool GetIsAutoUpdateEnabled() => true;

        /// <summary>
        /// A 100 ms interval keeps the running updater's loop quick enough for the tests' polling
        /// waits.
        /// </summary>
        public TimeSpan GetUpdateCheckInterval() => TimeSpan.FromMilliseconds(100);
    }

    /// <summary>HttpClient's handler: records each request's URI and body, or fails when told to.</summary>
    internal sealed class RecordingHandler : HttpMessageHandler
    {
        public readonly List<Tuple<Uri, string>> Posts = new List<Tuple<Uri, string>>();
        public bool Fail;

        /// <summary>
        /// When Fail is set, the throw comes before recording, so a failed post never appears in
        /// Posts.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (Fail)
            {
                throw new HttpRequestException("The audit endpoint is down.");
            }
            Posts.Add(Tuple.Create(request.RequestUri, await request.Content.ReadAsStringAsync()));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
