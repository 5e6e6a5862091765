using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ErrorResources = ObteVan.Connect.Host.LocalizeResources.ErrorResources;
using ObteVan.Connect.Host.Caching;
using ObteVan.Connect.Host.Http;
using ObteVan.Connect.Host.Shared;
using ObteVan.Connect.Host.Signing;

namespace ObteVan.Connect.Host
{
    public class DeploymentUpdater
    {
        public delegate void StartedDelegate();

        public delegate void UpgradeInstalledDelegate();

        private const string ManifestFile = "Deployment.manifest";
        private readonly ManualResetEvent _softAbortEvent = new ManualResetEvent(false);
        private readonly IHttpDownloader _httpDownloader;
        private readonly ICache _cache;
        private readonly IConfiguration _configuration;
        private const string ConfigFileName = "ObteVan.Connect.Host.exe.config";
        private const string AutoUpdateLocationCacheKeyName = "AutoUpdateLocation";
        private readonly TimeSpan AutoUpdateLocationCacheTtl = TimeSpan.FromMinutes(5);

        public event UpgradeInstalledDelegate UpgradeInstalled;

        public event StartedDelegate Started;

        public DeploymentUpdater(
            IHttpDownloader httpDownloader,
            ICache cache,
            IConfiguration configuration)
        {
            _httpDownloader = httpDownloader;
            _cache = cache;
            _configuration = configuration;
            EnsureBinDirectoryExists();
        }

        public void Run()
        {
            if (_configuration.GetIsAutoUpdateEnabled())
            {
                // When we have checked for a new version to see if it is OK to start the service we don't want to 
                // upgrade within the service to ensure that we don't accidentally upgrade and then stop again.

                var isFirstRun = true;
                WaitHandle[] waitHandles = { _softAbortEvent };

                do
                {
                    DeploymentManifest currentDeployment = null;

                    try
                    {
                        currentDeployment = GetCurrentDeploymentManifest();
                        var updateLocation = GetUpdateLocation();
                        var latestDeploymentUri = GetLatestDeploymentURI(updateLocation);
                        var latestVersionDetails = RetrieveLatestVersionDetails(latestDeploymentUri);

                        if ((currentDeployment == null) || (currentDeployment.Version != latestVersionDetails.Version))
                        {
                            Logger.LogEvent(false, ErrorResources.ObteVanOnlineNewVersion);

                            if (DownloadNewVersion(updateLocation, latestVersionDetails))
                            {
                                Logger.LogEvent(false, ErrorResources.ObteVanOnlineNewVersionInstalled);

                                if ((!isFirstRun) && (UpgradeInstalled != null))
                                {
                                    UpgradeInstalled();
                                }

                                currentDeployment = latestVersionDetails;
                            }
                            else
                            {
                                Logger.LogEvent(true, ErrorResources.ObteVanOnlineNewVersionFailed);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEvent(true, string.Format(ErrorResources.ObteVanOnlineNewVersionError, ex.Message, ex.StackTrace));
                    }

                    if ((currentDeployment != null) && isFirstRun)
                    {
                        try
                        {
                            if (Started != null)
                            {
                                Started();
                            }

                            isFirstRun = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEvent(true, string.Format(ErrorResources.ObteVanOnlineStartError, ex.Message, ex.StackTrace));
                        }
                    }

                    WaitHandle.WaitAny(waitHandles, _configuration.GetUpdateCheckInterval());
                } while (!_softAbortEvent.WaitOne(0));
            }
            else
            {
                if (Started != null)
                {
                    Started();
                }

                _softAbortEvent.WaitOne();
            }
        }

        public void SoftAbort()
        {
            _softAbortEvent.Set();
        }

        private DeploymentManifest RetrieveLatestVersionDetails(string manifestLocation)
        {
            string temporaryFile = Path.GetTempFileName();

            try
            {
                _httpDownloader.DownloadFile(new Uri(manifestLocation, UriKind.Absolute), temporaryFile);

                DeploymentManifest manifest = new DeploymentManifest();

                manifest.Load(temporaryFile);

                return manifest;
            }
            finally
            {
                if (File.Exists(temporaryFile))
                {
                    File.Delete(temporaryFile);
                }
            }
        }

        private bool DownloadNewVersion(string updateLocation, DeploymentManifest manifest)
        {
            var temporaryDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(temporaryDirectory);

            try
            {
                foreach (string file in manifest.Files)
                {
                    // A name with a folder part would place the file outside the temporary folder.
                    if (file != Path.GetFileName(file))
                    {
                        return false;
                    }

                    var fileLocation = Path.Combine(temporaryDirectory, file);
                    if (File.Exists(fileLocation))
                    {
                        File.Delete(fileLocation);
                    }
                    var fileUrl = updateLocation + file;

                    try
                    {
                        _httpDownloader.DownloadFile(new Uri(fileUrl, UriKind.Absolute), fileLocation);
                    }
                    catch
                    {
                        return false;
                    }
                }

                const string fileNameToCheck = "ObteVan.Connect.FeatureLoader.dll";
                var featureLoaderDllPath = Path.Combine(temporaryDirectory, fileNameToCheck);

                if (!File.Exists(featureLoaderDllPath))
                {
                    Logger.LogEvent(false, $@"The file {featureLoaderDllPath} does not exist.");
                    return false;
                }

                var checker = new SignatureChecker();

                // Every library and executable, the feature loader among them, must be signed.
                foreach (var binaryPath in Directory.GetFiles(temporaryDirectory).Where(f =>
                    f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    if (!checker.IsFileSignedBy(binaryPath, "obtevan", true))
                    {
                        Logger.LogEvent(false, $@"The file {binaryPath} was not properly signed.");
                        return false;
                    }
                }

                var deploymentManifestFile = _configuration.GetDeploymentManifestFile();
                if (File.Exists(deploymentManifestFile))
                {
                    File.Delete(deploymentManifestFile);
                }

                var binDirectory = _configuration.GetBinDirectory();

                try
                {
                    CopyAppConfigProxySettings(binDirectory, temporaryDirectory);
                }
                catch (Exception e)
                {
                    Logger.LogEvent(true, string.Format(ErrorResources.UnableToCopyProxyConfigurationSettings, e.Message));
                }

                foreach (var binFile in Directory.GetFiles(binDirectory))
                {
                    File.Delete(binFile);
                }

                foreach (string file in Directory.GetFiles(temporaryDirectory))
                {
                    var destination = Path.Combine(binDirectory, Path.GetFileName(file));

                    File.Copy(file, destination);
                }

                manifest.Save(deploymentManifestFile);
            }
            finally
            {
                var i = 0;
                // We occasionally get an error here due to the local service claiming a folder in the temporary folder long enough for the update procedure to not work, but at the same time not locked for deletion by the updater. There seems to be a race condition indeed. By including this timing hack, we may work around an otherwise sporadic error caused by aforementioned race condition.
                while (true)
                {
                    i++;
                    try
                    {
                        if (Directory.Exists(temporaryDirectory))
                        {
                            Directory.Delete(temporaryDirectory, true);
                        }
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(50);
                        if (i == 5)
                        {
                            throw;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// During an upgrade all files in the bin-folder are removed and an entire new set of files are downloaded and added to the bin-folder. 
        /// But before removing all files, the file App.config in the bin-folder is examined for a specific path in the element defaultProxy/proxy.
        /// And if the attribute useDefaultCredentials is true, then the element defaultProxy/proxy in the downloaded App.config should have its 
        /// attribute useDefaultCredentials set to true. This to preserve the proxy settings during an update.
        /// </summary>
        /// <param name="binDirectory"> The path to the file App.config to be examined.</param>
        /// <param name="temporaryDirectory">The path to the file App.config to be modified.</param>
        private void CopyAppConfigProxySettings(string binDirectory, string temporaryDirectory)
        {
            var currentAppConfigPath = Path.Combine(binDirectory, "App.config");
            var latestAppConfigPath = Path.Combine(temporaryDirectory, "App.config");
            var configFile = new ExeConfigurationFileMap { ExeConfigFilename = currentAppConfigPath };
            System.Configuration.Configuration config = null;

            try
            {
                config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            }
            catch (ConfigurationErrorsException)
            {
                throw new Exception(ErrorResources.CurrentAppDoesNotHaveExpectedFormat);
            }

            var sectionGroup = config.GetSectionGroup("system.net");

            if (sectionGroup != null)
            {
                var netSectionGroup = (System.Net.Configuration.NetSectionGroup)sectionGroup;
                if (netSectionGroup.DefaultProxy != null && netSectionGroup.DefaultProxy.UseDefaultCredentials)
                {
                    var newConfigFile = new ExeConfigurationFileMap { ExeConfigFilename = latestAppConfigPath };
                    var newConfig = ConfigurationManager.OpenMappedExeConfiguration(newConfigFile, ConfigurationUserLevel.None);

                    var newSectionGroup = newConfig.GetSectionGroup("system.net");
                    if (newSectionGroup != null)
                    {
                        var newNetSectionGroup = (System.Net.Configuration.NetSectionGroup)newSectionGroup;

                        if (netSectionGroup.DefaultProxy != null)
                        {
                            newNetSectionGroup.DefaultProxy.UseDefaultCredentials = true;
                            newConfig.Save();
                        }
                    }
                }
            }
        }

        private DeploymentManifest GetCurrentDeploymentManifest()
        {
            string currentDeploymentManifestFile = _configuration.GetDeploymentManifestFile();

            if (File.Exists(currentDeploymentManifestFile))
            {
                DeploymentManifest currentDeploymentManifest = new DeploymentManifest();

                currentDeploymentManifest.Load(currentDeploymentManifestFile);

                return currentDeploymentManifest;
            }

            return null;
        }

        private string GetUpdateLocation()
        {
            var autoUpdateLocation = _cache.GetValue<string>(AutoUpdateLocationCacheKeyName);

            // Only try to read the endpoint if config is not cached OR cache entry has expired.
            if (string.IsNullOrWhiteSpace(autoUpdateLocation))
            {
                // Figure out the endpoint on which we expect to receive the current auto-update location from. This setting is obviously served locally.
                var updateEndpoint = _configuration.GetAutoUpdateApiEndpoint();

                if (string.IsNullOrWhiteSpace(updateEndpoint))
                {
                    throw new Exception("Auto-updates are enabled, but no endpoint has been specified in " + ConfigFileName + ".");
                }

                // Verify that the endpoint looks like an URI.
                if (!Uri.TryCreate(updateEndpoint, UriKind.Absolute, out var updateEndpointUri))
                {
                    throw new Exception("The endpoint, \"" + updateEndpoint + "\", specified in " + ConfigFileName + " is not a valid URI.");
                }

                try
                {
                    // Send a request to the endpoint to obtain the auto-update location.
                    autoUpdateLocation = XElement.Parse(_httpDownloader.DownloadXmlText(updateEndpointUri)).Element("Value")?.Value;

                    if (autoUpdateLocation == null)
                    {
                        throw new Exception("Unable to locate node (Value) containing auto-update location.");
                    }

                    // Sanity-check: Make sure the location ends with a slash. It should!
                    if (!autoUpdateLocation.EndsWith("/"))
                    {
                        autoUpdateLocation = autoUpdateLocation + "/";
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("An error occurred when trying to retrieve auto-update information from the endpoint \"" + updateEndpoint + "\". Message: " + ex.Message, ex);
                }

                _cache.SetValue(AutoUpdateLocationCacheKeyName, autoUpdateLocation, AutoUpdateLocationCacheTtl);
            }

            return autoUpdateLocation;
        }

        private string GetLatestDeploymentURI(string updateLocation)
        {
            return $"{updateLocation}{ManifestFile}";
        }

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
