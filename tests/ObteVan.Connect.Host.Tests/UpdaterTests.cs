/*
 * Runs the current and the older deployment updaters against an UpdateServerFolder, a fresh
 * program folder and a recording audit handler, much as the service wires them. Helpers either run
 * one check by calling SoftAbort before Run, or run Run on its own thread and poll the Started and
 * UpgradeInstalled counters. The tests cover a first install and an upgrade, tampered deployments
 * under each signature checking mode, auditing of verification failures, manifest file names that
 * climb out of the download folder, the older updater's Authenticode checks, and messages reaching
 * the application event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using ObteVan.Connect.Host.AutoUpdate;
using ObteVan.Connect.Host.Caching;
using ObteVan.Connect.Host.LocalizeResources;
using ObteVan.Connect.Host.Logging;
using ObteVan.Connect.Host.Signing;
using Xunit;

namespace ObteVan.Connect.Host.Tests
{
    /// <summary>
    /// The updater as ObteVanOnlineConnectService joins it, against a folder served as the update
    /// server and a temporary program folder.
    /// </summary>
    public class UpdaterTests
    {
        private readonly UpdateServerFolder _server = new UpdateServerFolder();
        private readonly TestConfiguration _configuration = new TestConfiguration();
        private readonly RecordingHandler _audit = new RecordingHandler();
        /// <summary>
        /// Incremented by the updater's events; WaitFor reads them from the test thread.
        /// </summary>
        private int _started;
        private int _upgrades;

        public UpdaterTests()
        {
            // The caching decorator keeps the update configuration in the process-wide cache.
            MemoryCache.Default.Remove("AutoUpdateConfiguration");
        }

        private AutoUpdate.DeploymentUpdater CreateUpdater()
        {
            var provider = new UpdateConfigurationProviderCachingDecorator(new Cache(), new UpdateConfigurationProvider(_server, _configuration));
            // The same pieces the service joins: the caching provider, a fresh UpdateVerifier and
            // an AuditLogger whose HttpClient posts into the recording handler.
            var updater = new AutoUpdate.DeploymentUpdater(_server, _configuration, provider, new UpdateVerifier(), new AuditLogger(_configuration, new HttpClient(_audit)));
            updater.Started += () => _started++;
            updater.UpgradeInstalled += () => _upgrades++;
            return updater;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 20 seconds, then asserts once more, so a timeout fails
            // the test with the condition still false.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        /// <summary>An updater aborted before it runs makes one check in full, then returns.</summary>
        private void RunOneCheck()
        {
            var updater = CreateUpdater();
            updater.SoftAbort();
            updater.Run();
        }

        /// <summary>The same for the older updater, which reads the old form of the update configuration.</summary>
        private void RunOneOldCheck()
        {
            // The older updater takes only the downloader, a cache and the configuration, with no
            // provider, verifier or audit logger.
            var updater = new Host.DeploymentUpdater(_server, new Cache(), _configuration);
            updater.SoftAbort();
            updater.Run();
        }

        /// <summary>Serves an unsigned manifest of 1.0.0.0 that lists the given file names.</summary>
        private void ServeManifest(params string[] names)
        {
            var deployment = Directory.CreateDirectory(Path.Combine(_server.Root, "deployment")).FullName;
            var files = string.Concat(names.Select(n => $"<file name=\"{n}\"/>"));
            // The manifest carries no signature and no sha256 attributes.
            File.WriteAllText(Path.Combine(deployment, "Deployment.manifest"), $"<deployment version=\"1.0.0.0\"><files>{files}</files></deployment>");
        }

        /// <summary>Authenticode-signs a copy of the feature loader stand-in with the test signing certificate.</summary>
        private static void SignFeatureLoader(string output)
        {
            var pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "signing.pfx");
            var input = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObteVan.Connect.FeatureLoader.dll");
            // The empty -pass matches the empty password the certificate is loaded with in
            // UpdateServerFolder.
            var arguments = $"sign -pkcs12 \"{pfx}\" -pass \"\" -h sha256 -in \"{input}\" -out \"{output}\"";
            using (var osslsigncode = Process.Start(new ProcessStartInfo("osslsigncode", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to its end before waiting, because a full redirected
                // pipe would block the tool and WaitForExit with it.
                osslsigncode.StandardOutput.ReadToEnd();
                osslsigncode.WaitForExit();
                Assert.Equal(0, osslsigncode.ExitCode);
            }
        }

        private string InstalledModule => File.ReadAllText(Path.Combine(_configuration.GetBinDirectory(), "module.dll"));

        /// <summary>
        /// The version comes from the manifest the updater copied into the program folder.
        /// </summary>
        private string InstalledVersion => XDocument.Load(_configuration.GetDeploymentManifestFile()).Root.Attribute("version").Value;

        [Fact]
        public void InstallsTheFirstVersionThenAnUpgradeWhileRunning()
        {
            _server.WriteUpdateConfiguration("Blocking");
            _server.Publish("1.0.0.0", "version one");
            var updater = CreateUpdater();
            // Run keeps checking until SoftAbort, so it gets its own thread while the test
            // publishes the next version.
            var thread = new Thread(updater.Run);
            thread.Start();

            WaitFor(() => _started == 1);
            Assert.Equal("version one", InstalledModule);
            Assert.Equal("1.0.0.0", InstalledVersion);
            Assert.Equal(0, _upgrades);

            // Publish overwrites the same deployment files, so the next periodic check sees
            // 2.0.0.0.
            _server.Publish("2.0.0.0", "version two");
            WaitFor(() => _upgrades == 1);
            Assert.Equal("version two", InstalledModule);
            Assert.Equal("2.0.0.0", InstalledVersion);
            // An upgrade raises UpgradeInstalled only; Started stays at 1 from the first install.
            Assert.Equal(1, _started);

            updater.SoftAbort();
            thread.Join();
            // A deployment that verifies raises no audit post.
            Assert.Empty(_audit.Posts);
        }

        /// <summary>
        /// Blocking refuses both kinds of tampering; Warning and Disabled install a tampered
        /// manifest or module; the old form installs even a module that differs from its sha256.
        /// </summary>
        [Theory]
        [InlineData("Blocking", "manifest", false)]
        [InlineData("Blocking", "module", false)]
        [InlineData("Warning", "manifest", true)]
        [InlineData("Warning", "module", true)]
        [InlineData("Disabled", "manifest", true)]
        [InlineData("old", "module", true)]
        public void ATamperedDeploymentIsInstalledOnlyWhenTheModeLetsIt(string mode, string tamper, bool installed)
        {
            _server.WriteUpdateConfiguration(mode);
            _server.Publish("1.0.0.0", "version one");
            RunOneCheck();
            Assert.Equal("1.0.0.0", InstalledVersion);

            _server.Publish("2.0.0.0", "version two", tamper);
            RunOneCheck();
            Assert.Equal(installed ? "2.0.0.0" : "1.0.0.0", InstalledVersion);
            // An installed tampered module keeps the zero byte Publish appended, so the content
            // shows the served file was copied as served.
            Assert.Equal(installed ? "version two" + (tamper == "module" ? "\0" : "") : "version one", InstalledModule);
            // Each verification failure, refused or only warned of, is audited; skipped checks are not.
            Assert.Equal(mode == "Blocking" || mode == "Warning" ? 1 : 0, _audit.Posts.Count);
        }

        [Fact]
        public void ARefusedManifestIsAuditedAndAFailingAuditDoesNotStopTheUpdater()
        {
            _server.WriteUpdateConfiguration("Blocking");
            _server.Publish("1.0.0.0", "version one", "manifest");
            RunOneCheck();

            // Exactly one post, sent to the audit endpoint, whose body is an AuditEvent element
            // with these event codes and the manifest signature message.
            var post = Assert.Single(_audit.Posts);
            Assert.Equal(new Uri(_configuration.GetAuditApiEndpoint()), post.Item1);
            var auditEvent = XElement.Parse(post.Item2);
            Assert.Equal("AuditEvent", auditEvent.Name.LocalName);
            Assert.Equal("200002", auditEvent.Element("EventCode").Value);
            Assert.Equal("50302", auditEvent.Element("EventDetailCode").Value);
            Assert.Contains("The manifest signature is not valid", auditEvent.Element("Message").Value);
            // No manifest in the program folder means nothing was installed.
            Assert.False(File.Exists(_configuration.GetDeploymentManifestFile()));

            _audit.Fail = true;
            _server.WriteUpdateConfiguration("Warning");
            // The cached configuration still says Blocking, so it is removed to make the next
            // check read Warning.
            MemoryCache.Default.Remove("AutoUpdateConfiguration");
            RunOneCheck();
            Assert.Equal("1.0.0.0", InstalledVersion);
            Assert.Equal(1, _started);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AManifestFileNameWithAFolderPartWritesNothingOutsideTheDownloadFolder(bool currentUpdater)
        {
            var outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(outside, "kept");
            // Below /deployment/, ../NAME is the server's /NAME.
            File.WriteAllText(Path.Combine(_server.Root, Path.GetFileName(outside)), "downloaded");
            // The current updater is run with Disabled so signature checks cannot be what stops
            // the file; the older one reads the old form.
            _server.WriteUpdateConfiguration(currentUpdater ? "Disabled" : "old");
            ServeManifest("../" + Path.GetFileName(outside));

            if (currentUpdater)
            {
                RunOneCheck();
            }
            else
            {
                RunOneOldCheck();
            }
            // The file outside the download folder still holds "kept", and no manifest was
            // installed.
            Assert.Equal("kept", File.ReadAllText(outside));
            Assert.False(File.Exists(_configuration.GetDeploymentManifestFile()));
        }

        /// <summary>
        /// The older updater installs a deployment only when each library carries an intact
        /// Authenticode signature, from a trusted certificate whose name starts with the vendor's.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("unsigned module", false)]
        [InlineData("tampered loader", false)]
        public void TheOldUpdaterInstallsOnlyLibrariesSignedByTheVendor(string fault, bool installed)
        {
            // Both libraries are signed with the test certificate unless the case leaves the
            // module unsigned or flips one bit of the signed loader.
            _server.WriteUpdateConfiguration("old");
            ServeManifest("ObteVan.Connect.FeatureLoader.dll", "module.dll");
            var loader = Path.Combine(_server.Root, "deployment", "ObteVan.Connect.FeatureLoader.dll");
            var module = Path.Combine(_server.Root, "deployment", "module.dll");
            SignFeatureLoader(loader);
            if (fault == "unsigned module")
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObteVan.Connect.FeatureLoader.dll"), module);
            }
            else
            {
                SignFeatureLoader(module);
            }
            if (fault == "tampered loader")
            {
                var bytes = File.ReadAllBytes(loader);
                // Changing one byte inside the signed file makes its Authenticode digest no longer
                // match the signature it carries.
                bytes[1024] ^= 1;
                File.WriteAllBytes(loader, bytes);
            }

            // The signing certificate is added to the current user's trusted root store so its
            // signatures chain to a trusted root, and it is removed in finally so the store is
            // restored even when an assertion fails.
            using (var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                trusted.Open(OpenFlags.ReadWrite);
                trusted.Add(UpdateServerFolder.Signer);
                try
                {
                    RunOneOldCheck();
                    // The signer is "ObteVan test signing": a name it only starts with matches only where that is allowed.
                    Assert.False(new SignatureChecker().IsFileSignedBy(module, "obtevan"));
                }
                finally
                {
                    trusted.Remove(UpdateServerFolder.Signer);
                }
            }
            // The manifest and the module are either both installed or both absent, as the case
            // expects.
            Assert.Equal(installed, File.Exists(_configuration.GetDeploymentManifestFile()));
            Assert.Equal(installed, File.Exists(Path.Combine(_configuration.GetBinDirectory(), "module.dll")));
        }

        [Fact]
        public void UpdaterMessagesReachTheApplicationLog()
        {
            var eventLog = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Points Mono's event log at an empty temporary folder so the updater's entries can be
            // read back as files; the variable is cleared in finally.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            try
            {
                _server.WriteUpdateConfiguration("Blocking");
                _server.Publish("1.0.0.0", "version one");
                RunOneCheck();
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            // Each entry is one .log file under the Application log's folder.
            var entries = Directory.GetFiles(Path.Combine(eventLog, "Application"), "*.log").Select(File.ReadAllText).ToList();
            // One entry must come from the product's event source and carry the
            // new-version-installed message.
            Assert.Contains(entries, e => e.Contains("Source: " + ApplicationStrings.ProductName) && e.Contains(ErrorResources.ObteVanOnlineNewVersionInstalled));
        }
    }
}
