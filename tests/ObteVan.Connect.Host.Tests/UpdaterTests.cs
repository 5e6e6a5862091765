using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Xml.Linq;
using ObteVan.Connect.Host.AutoUpdate;
using ObteVan.Connect.Host.Caching;
using ObteVan.Connect.Host.LocalizeResources;
using ObteVan.Connect.Host.Logging;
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
            var updater = new AutoUpdate.DeploymentUpdater(_server, _configuration, provider, new UpdateVerifier(), new AuditLogger(_configuration, new HttpClient(_audit)));
            updater.Started += () => _started++;
            updater.UpgradeInstalled += () => _upgrades++;
            return updater;
        }

        private static void WaitFor(Func<bool> condition)
        {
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

        private string InstalledModule => File.ReadAllText(Path.Combine(_configuration.GetBinDirectory(), "module.dll"));

        private string InstalledVersion => XDocument.Load(_configuration.GetDeploymentManifestFile()).Root.Attribute("version").Value;

        [Fact]
        public void InstallsTheFirstVersionThenAnUpgradeWhileRunning()
        {
            _server.WriteUpdateConfiguration("Blocking");
            _server.Publish("1.0.0.0", "version one");
            var updater = CreateUpdater();
            var thread = new Thread(updater.Run);
            thread.Start();

            WaitFor(() => _started == 1);
            Assert.Equal("version one", InstalledModule);
            Assert.Equal("1.0.0.0", InstalledVersion);
            Assert.Equal(0, _upgrades);

            _server.Publish("2.0.0.0", "version two");
            WaitFor(() => _upgrades == 1);
            Assert.Equal("version two", InstalledModule);
            Assert.Equal("2.0.0.0", InstalledVersion);
            Assert.Equal(1, _started);

            updater.SoftAbort();
            thread.Join();
            Assert.Empty(_audit.Posts);
        }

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

            var post = Assert.Single(_audit.Posts);
            Assert.Equal(new Uri(_configuration.GetAuditApiEndpoint()), post.Item1);
            var auditEvent = XElement.Parse(post.Item2);
            Assert.Equal("AuditEvent", auditEvent.Name.LocalName);
            Assert.Equal("200002", auditEvent.Element("EventCode").Value);
            Assert.Equal("50302", auditEvent.Element("EventDetailCode").Value);
            Assert.Contains("The manifest signature is not valid", auditEvent.Element("Message").Value);
            Assert.False(File.Exists(_configuration.GetDeploymentManifestFile()));

            _audit.Fail = true;
            _server.WriteUpdateConfiguration("Warning");
            MemoryCache.Default.Remove("AutoUpdateConfiguration");
            RunOneCheck();
            Assert.Equal("1.0.0.0", InstalledVersion);
            Assert.Equal(1, _started);
        }

        [Fact]
        public void UpdaterMessagesReachTheApplicationLog()
        {
            var eventLog = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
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

            var entries = Directory.GetFiles(Path.Combine(eventLog, "Application"), "*.log").Select(File.ReadAllText).ToList();
            Assert.Contains(entries, e => e.Contains("Source: " + ApplicationStrings.ProductName) && e.Contains(ErrorResources.ObteVanOnlineNewVersionInstalled));
        }
    }
}
