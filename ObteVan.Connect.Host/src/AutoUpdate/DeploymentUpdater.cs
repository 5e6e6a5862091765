/*
 * Runs a periodic update loop: each pass reads the saved local manifest and asks the update
 * configuration provider for the remote location and signature rules. It then downloads the remote
 * manifest and verifies it if required. When the versions differ, it downloads the listed files
 * into a temporary folder, verifies them and replaces the contents of the bin directory. Started
 * is raised on the first pass that ends with a current manifest, and is retried if a handler
 * throws; UpgradeInstalled is raised only for installs after that. Run blocks its thread until
 * SoftAbort sets the shared event, which also cuts short the wait between passes.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ObteVan.Connect.Host.Http;
using ObteVan.Connect.Host.Logging;
using ObteVan.Connect.Host.LocalizeResources;
using IConfiguration = ObteVan.Connect.Host.Shared.IConfiguration;

namespace ObteVan.Connect.Host.AutoUpdate
{
    /// <summary>
    /// DeploymentUpdater checks for updates based on a remote ClickOnce manifest.  If an update is found, the
    /// specified Deployment module is installed and UpgradeInstalled is fired.
    /// Started is always fired including in the event an update is found.  
    /// In the event the remote manifest cannot be found or there is a failure, a fault event is logged.
    /// </summary>
    internal class DeploymentUpdater
    {
        public delegate void StartedDelegate();

        public delegate void UpgradeInstalledDelegate();

        /// <summary>
        /// File name appended to the update location to form the remote manifest address; the
        /// provider always returns a location ending with a slash.
        /// </summary>
        private const string ManifestFile = "Deployment.manifest";

        private readonly IHttpDownloader _httpDownloader;
        private readonly IConfiguration _configuration;
        private readonly IUpdateConfigurationProvider _updateConfigurationProvider;
        private readonly IUpdateVerifier _updateVerifier;
        private readonly ICentralizedLogger _centralizedLogger;
        /// <summary>
        /// Shared stop signal, set by SoftAbort and never reset, so every later wait on it in Run
        /// returns at once.
        /// </summary>
        private readonly ManualResetEvent _softAbortEvent = new ManualResetEvent(false);

        public event UpgradeInstalledDelegate UpgradeInstalled;

        public event StartedDelegate Started;

        public DeploymentUpdater(IHttpDownloader httpDownloader, IConfiguration configuration,
            IUpdateConfigurationProvider updateConfigurationProvider, IUpdateVerifier updateVerifier, 
            ICentralizedLogger centralizedLogger)
        {
            _httpDownloader = httpDownloader;
            _configuration = configuration;
            _updateConfigurationProvider = updateConfigurationProvider;
            _updateVerifier = updateVerifier;
            _centralizedLogger = centralizedLogger;

            // Creating the bin directory here lets DownloadNewVersion list and fill it without
            // first checking that it exists.
            EnsureBinDirectoryExists();
        }

        public void Run()
        {
            // Stays true until a Started handler runs without throwing; while it is true, a
            // finished install does not raise UpgradeInstalled, because Started follows in the
            // same pass.
            bool doInitialStart = true;

            if (_configuration.GetIsAutoUpdateEnabled())
            {
                // Only the abort event is waited on, so WaitAny returns either on abort or when
                // the check interval times out.
                WaitHandle[] waitHandles = { _softAbortEvent };
                do
                {
                    // Declared outside the try so that a pass which throws after reading the local
                    // manifest can still raise Started below.
                    DeploymentManifest currentDeploymentManifest = null;
                    try
                    {
                        currentDeploymentManifest = GetCurrentDeploymentManifest();

                        UpdateConfiguration updateConfiguration = _updateConfigurationProvider.Provide();

                        string latestDeploymentURI = GetLatestDeploymentURI(updateConfiguration.Location);

                        DeploymentManifest latestDeploymentManifest = RetrieveLatestVersionDetails(latestDeploymentURI, 
                            updateConfiguration);

                        // Any difference counts, so a remote version older than the installed one
                        // is installed too; a missing local manifest always forces a download.
                        if (currentDeploymentManifest == null || (currentDeploymentManifest.Version != latestDeploymentManifest.Version))
                        {
                            Logger.LogEvent(false, ErrorResources.ObteVanOnlineNewVersion);

                            if (DownloadNewVersion(latestDeploymentManifest, updateConfiguration))
                            {
                                Logger.LogEvent(false, ErrorResources.ObteVanOnlineNewVersionInstalled);

                                if (!doInitialStart)
                                {
                                    UpgradeInstalled?.Invoke();
                                }

                                // Treating the new manifest as current lets the Started check
                                // below fire on a first run that had nothing installed.
                                currentDeploymentManifest = latestDeploymentManifest;
                            }
                            else
                            {
                                Logger.LogEvent(true, ErrorResources.ObteVanOnlineNewVersionFailed);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the pass is logged, including a blocking signature
                        // failure or a provider error, and the loop carries on after the interval.
                        Logger.LogEvent(true, string.Format(ErrorResources.ObteVanOnlineNewVersionError, ex.Message, ex.StackTrace));
                    }

                    // A null manifest means nothing is installed yet, so starting waits for a
                    // later pass; for example, a first run with the server unreachable logs an
                    // error and tries again after the interval without raising Started.
                    if ((currentDeploymentManifest != null) && doInitialStart)
                    {
                        try
                        {
                            Started?.Invoke();

                            doInitialStart = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEvent(true, string.Format(ErrorResources.ObteVanOnlineStartError, ex.Message, ex.StackTrace));
                        }
                    }

                    // Sleeps for the configured interval or until SoftAbort; the loop condition
                    // then tests the event without blocking.
                    WaitHandle.WaitAny(waitHandles, _configuration.GetUpdateCheckInterval());
                }
                while (!_softAbortEvent.WaitOne(0));
            }
            else
            {
                // With updates off, whatever is already in the bin directory is started, and the
                // thread parks until SoftAbort.
                Started?.Invoke();
                _softAbortEvent.WaitOne();
            }
        }

        public void SoftAbort()
        {
            _softAbortEvent.Set();
        }

        private DeploymentManifest RetrieveLatestVersionDetails(string manifestLocation, UpdateConfiguration updateConfiguration)
        {
            // The finally block removes this random-named file whether verification and loading
            // succeed or throw.
            string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                _httpDownloader.DownloadFile(new Uri(manifestLocation, UriKind.Absolute), tempFile);
                // Verification runs on the raw downloaded file before it is parsed, so in blocking
                // mode a manifest that fails the check is never loaded.
                if (updateConfiguration.SignatureCheckingMode != SignatureCheckingMode.Disabled)
                {
                    try
                    {
                        _updateVerifier.VerifyManifest(tempFile, updateConfiguration.PublicKeyBase64EncodedPrimary,
                            updateConfiguration.PublicKeyBase64EncodedSecondary);
                    }
                    catch (Exception ex)
                    {
                        // Warning mode records the failure locally and centrally and goes on to
                        // load the manifest; blocking mode records it centrally and rethrows, and
                        // the catch in Run then writes the local log entry.
                        if (updateConfiguration.SignatureCheckingMode == SignatureCheckingMode.Warning)
                        {
                            string loggingMessage = string.Format(ErrorResources.DeploymentManifestVerificationWarning,
                                ex.Message, ex.StackTrace);
                            Logger.LogEvent(false, loggingMessage);
                            _centralizedLogger.LogError(loggingMessage);
                        }
                        else
                        {
                            string loggingMessage = string.Format(ErrorResources.DeploymentManifestVerificationError,
                                ex.Message, ex.StackTrace);
                            _centralizedLogger.LogError(loggingMessage);
                            throw;
                        }
                    }
                }

                var deploymentManifest = new DeploymentManifest();
                deploymentManifest.Load(tempFile);
                return deploymentManifest;            
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                    
            }
        }

        private bool DownloadNewVersion(DeploymentManifest manifest, UpdateConfiguration updateConfiguration)
        {
            // A fresh GUID-named folder keeps each attempt apart; the finally block removes it on
            // success, on a false return and on an exception.
            string temporaryDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            Directory.CreateDirectory(temporaryDirectory);

            try
            {
                foreach (FileInfo fileInfo in manifest.Files)
                {
                    string fileName = fileInfo.Name;
                    // A name with a folder part would place the file outside the temporary directory.
                    if (fileName != Path.GetFileName(fileName))
                    {
                        // Returning false here or below abandons the install before the bin
                        // directory is touched, and Run logs it as a failed update.
                        return false;
                    }

                    string tempFilePath = Path.Combine(temporaryDirectory, fileName);
                    // In a fresh folder a file can already exist only if the manifest lists its
                    // name twice; the earlier download is deleted before the later one is fetched.
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }

                    // Location ends with a slash, so this places the file name directly under the
                    // update folder.
                    string downloadFileLocation = updateConfiguration.Location + fileName;

                    try
                    {
                        _httpDownloader.DownloadFile(new Uri(downloadFileLocation, UriKind.Absolute), tempFilePath);
                    }
                    catch
                    {
                        return false;
                    }
                }

                // Modules are checked against the manifest as a set, after every download has
                // finished; the same warning and blocking rules apply as for the manifest.
                if (updateConfiguration.SignatureCheckingMode != SignatureCheckingMode.Disabled)
                {
                    try
                    {
                        _updateVerifier.VerifyModules(temporaryDirectory, manifest);
                    }
                    catch (Exception ex)
                    {
                        if (updateConfiguration.SignatureCheckingMode == SignatureCheckingMode.Warning)
                        {
                            string loggingMessage = string.Format(ErrorResources.UpdatableModulesVerificationWarning,
                                ex.Message, ex.StackTrace);
                            Logger.LogEvent(false, loggingMessage);
                            _centralizedLogger.LogError(loggingMessage);
                        }
                        else
                        {
                            string loggingMessage = string.Format(ErrorResources.UpdatableModulesVerificationError,
                                ex.Message, ex.StackTrace);
                            _centralizedLogger.LogError(loggingMessage);
                            throw;
                        }
                    }
                }

                string currentDeploymentManifestFile = _configuration.GetDeploymentManifestFile();
                // Because the saved manifest is deleted before the bin directory is emptied, a
                // later step that throws leaves no local manifest, and the next pass reinstalls.
                if (File.Exists(currentDeploymentManifestFile))
                {
                    File.Delete(currentDeploymentManifestFile);
                }

                string binDirectory = _configuration.GetBinDirectory();

                try
                {
                    // Must run before the bin directory is emptied, because it reads the current
                    // App.config there and edits the new copy in the temporary folder; if it
                    // fails, only the proxy setting is lost.
                    CopyAppConfigProxySettings(binDirectory, temporaryDirectory);
                }
                catch (Exception ex)
                {
                    Logger.LogEvent(true, string.Format(ErrorResources.UnableToCopyProxyConfigurationSettings, ex.Message));
                }

                // Only files at the top level are removed, so files missing from the new manifest
                // disappear but subdirectories stay.
                foreach (var file in Directory.GetFiles(binDirectory))
                {
                    File.Delete(file);
                }

                foreach (string tempFilePath in Directory.GetFiles(temporaryDirectory))
                {
                    string fileName = Path.GetFileName(tempFilePath);
                    string newFilePath = Path.Combine(binDirectory, fileName);

                    // No overwrite flag is needed because the directory was just emptied.
                    File.Copy(tempFilePath, newFilePath);
                }

                // Saved last, so a manifest on disk marks an install that finished.
                manifest.Save(currentDeploymentManifestFile);
            }
            finally
            {
                // Deleting the temporary folder is tried up to five times, 50 ms apart, in case
                // files are still held open; the fifth IOException is rethrown, and an exception
                // thrown here replaces any exception already leaving the try block.
                int loopCount = 0;
                while (true)
                {
                    loopCount++;
                    try
                    {
                        if (Directory.Exists(temporaryDirectory))
                        {
                            Directory.Delete(temporaryDirectory, true);
                        }
                        break; // If the delete succeeds, break out of the loop.
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                        if (loopCount == 5)
                        {
                            throw;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Carries one proxy setting into the new release: when the current App.config has a
        /// system.net defaultProxy with useDefaultCredentials set, the same flag is set and saved
        /// in the downloaded App.config; otherwise that file is left unchanged.
        /// </summary>
        private void CopyAppConfigProxySettings(string binDirectory, string temporaryDirectory)
        {
            string currentAppConfigPath = Path.Combine(binDirectory, "App.config");
            string latestAppConfigPath = Path.Combine(temporaryDirectory, "App.config");

            var currentConfigurationFileMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = currentAppConfigPath
            };

            Configuration currentConfig = null;
            try
            {
                currentConfig = ConfigurationManager.OpenMappedExeConfiguration(currentConfigurationFileMap, ConfigurationUserLevel.None);                
            }
            catch (ConfigurationErrorsException)
            {
                // The parse error is rewrapped as a plain Exception, which DownloadNewVersion logs
                // before it carries on with the install.
                throw new Exception(ErrorResources.CurrentAppDoesNotHaveExpectedFormat);
            }
            
            var netSectionGroup = currentConfig.GetSectionGroup("system.net");
            if (netSectionGroup != null)
            {
                var currentNetSectionGroup = (System.Net.Configuration.NetSectionGroup) netSectionGroup;
                if ((currentNetSectionGroup.DefaultProxy != null) && currentNetSectionGroup.DefaultProxy.UseDefaultCredentials)
                {
                    var newConfigurationFileMap = new ExeConfigurationFileMap
                    {
                        ExeConfigFilename = latestAppConfigPath
                    };

                    Configuration latestConfig = ConfigurationManager.OpenMappedExeConfiguration(newConfigurationFileMap, ConfigurationUserLevel.None);

                    // If the new release has no system.net group, the setting is not carried over.
                    var newNetSectionGroup = latestConfig.GetSectionGroup("system.net");
                    if (newNetSectionGroup != null)
                    {
                        var latestNetSectionGroup = (System.Net.Configuration.NetSectionGroup) newNetSectionGroup;
                        if (currentNetSectionGroup.DefaultProxy != null)
                        {
                            latestNetSectionGroup.DefaultProxy.UseDefaultCredentials = true;
                            latestConfig.Save();
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Returns null when no manifest has been saved, which Run treats as nothing installed.
        /// </summary>
        private DeploymentManifest GetCurrentDeploymentManifest()
        {
            string currentDeploymentManifestFile = _configuration.GetDeploymentManifestFile();

            if (File.Exists(currentDeploymentManifestFile))
            {
                var deploymentManifest = new DeploymentManifest();
                deploymentManifest.Load(currentDeploymentManifestFile);
                return deploymentManifest;
            }
            else
            {
                return null;
            }
        }

        private string GetLatestDeploymentURI(string updateLocation) => $"{updateLocation}{ManifestFile}";

        private void EnsureBinDirectoryExists()
        {
            _configuration.EnsureApplicationDataDirectoryExists();

            string binDirectory = _configuration.GetBinDirectory();
            if (!Directory.Exists(binDirectory))
            {
                Directory.CreateDirectory(binDirectory);
            }
        }

    }
}
