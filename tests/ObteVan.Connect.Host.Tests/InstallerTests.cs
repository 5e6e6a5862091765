/*
 * Runs the service installer's before-install step against a Mono event log kept in an empty
 * temporary folder and expects the install to be refused with a message about overwriting events
 * when full.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace ObteVan.Connect.Host.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// The subclass only exposes the protected OnBeforeInstall so the test can call it without
        /// running a real installation.
        /// </summary>
        private sealed class Installer : ServiceInstaller
        {
            public void RunBeforeInstall() => OnBeforeInstall(new Hashtable());
        }

        [Fact]
        public void InstallRefusesAnApplicationLogThatDoesNotOverwriteWhenFull()
        {
            // The "local:" value makes Mono keep its event logs in files under the given folder; a
            // random path gives the check a log it has never seen.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            try
            {
                var ex = Assert.Throws<InstallException>(() => new Installer().RunBeforeInstall());
                Assert.Contains("overwrite events when full", ex.Message);
            }
            finally
            {
                // Cleared in finally so later tests use the default event log even when this one
                // fails.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }
    }
}
