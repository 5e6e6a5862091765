/*
 * Runs the real service with the real Configuration and reads the one-line-per-call log written by
 * the feature loader placed in Bin. The constructor empties Bin and deletes the configuration file
 * and the log, so each test starts from nothing. The first test starts the service, checks that a
 * configuration file that does not parse leaves the loader alone while one that parses restarts
 * it, then stops it; the second runs the engine with an empty Bin.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ObteVan.Connect.Host.Tests
{
    /// <summary>
    /// Runs the service with auto-update off (this project's App.config) against the real program
    /// folder, with the feature loader stand-in in its Bin.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Each loader log line ends with its AppDomain's friendly name, so this name shows the
        /// loader ran in that domain.
        /// </summary>
        private const string Domain = "WebEye.Connect.ERPDomain";
        private readonly Shared.Configuration _configuration = new Shared.Configuration();
        private readonly string _log;

        public ServiceTests()
        {
            _configuration.EnsureApplicationDataDirectoryExists();
            var bin = _configuration.GetBinDirectory();
            Directory.CreateDirectory(bin);
            foreach (var file in Directory.GetFiles(bin))
            {
                File.Delete(file);
            }
            File.Delete(_configuration.GetConfigurationFile());
            // The loader writes its log to the folder above the AppDomain's base directory, that
            // is, the parent of Bin.
            _log = Path.Combine(Path.GetDirectoryName(bin), "FeatureLoader.log");
            File.Delete(_log);
        }

        private sealed class Service : ObteVanOnlineConnectService
        {
            public void Start() => OnStart(new string[0]);

            /// <summary>
            /// "new" hides ServiceBase.Stop so the test can call OnStop directly.
            /// </summary>
            public new void Stop() => OnStop();
        }

        private void PlaceFeatureLoader()
        {
            const string loader = "ObteVan.Connect.FeatureLoader.dll";
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, loader), Path.Combine(_configuration.GetBinDirectory(), loader));
        }

        /// <summary>
        /// Polls every 100 ms until the log has at least the given number of lines or the deadline
        /// passes, then returns what it read, so a short log shows up in the caller's assertion
        /// instead of hanging.
        /// </summary>
        private string[] WaitForLog(int lines, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            string[] read;
            do
            {
                Thread.Sleep(100);
                read = File.Exists(_log) ? File.ReadAllLines(_log) : new string[0];
            }
            while (read.Length < lines && DateTime.UtcNow < deadline);
            return read;
        }

        [Fact]
        public void RunsTheLoaderInItsOwnDomainAndRestartsItOnlyOnAConfigurationFileThatParses()
        {
            PlaceFeatureLoader();
            var service = new Service();
            service.Start();
            // The first word of each line is the method called on the loader.
            Assert.Equal(new[] { "Validate", "Start" }, WaitForLog(2).Select(l => l.Split(' ')[0]));

            File.WriteAllText(_configuration.GetConfigurationFile(), "<Configuration>");
            // After 12 seconds the log still has only the first two lines, which shows that an
            // unparseable file caused no restart.
            Thread.Sleep(12000);
            Assert.Equal(2, File.ReadAllLines(_log).Length);

            File.Delete(_configuration.GetConfigurationFile());
            File.WriteAllText(_configuration.GetConfigurationFile(), "<Configuration/>");
            // Stop, Validate and Start follow the first two calls, showing one restart once the
            // file parses.
            Assert.Equal(new[] { "Validate", "Start", "Stop", "Validate", "Start" }, WaitForLog(5).Select(l => l.Split(' ')[0]));

            service.Stop();
            var lines = WaitForLog(6);
            Assert.Equal("Stop 1.0.0.0 " + Domain, lines.Last());
            Assert.All(lines, l => Assert.EndsWith(" " + Domain, l));
        }

        [Fact]
        public void RunWithoutALoaderInBinThrowsAndStartsNothing()
        {
            // With Bin empty the loader cannot be loaded, and the test expects the
            // FileNotFoundException wrapped in a TargetInvocationException, with no log written.
            var engine = new ExecutionEngine();
            var ex = Assert.Throws<TargetInvocationException>(() => engine.Run());
            Assert.IsType<FileNotFoundException>(ex.InnerException);
            Assert.False(File.Exists(_log));
        }
    }
}
