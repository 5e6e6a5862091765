/*
 * Resolves the host's folder paths and settings. Paths sit under the machine-wide common
 * application data folder, in a fixed company folder and then a program folder. Endpoint URLs and
 * the auto-update flag are read from app settings on every call. Endpoint values pass through
 * ConfigurationUrlValidator before they are returned. The path getters only build strings;
 * EnsureApplicationDataDirectoryExists is what creates the folders.
 */
using System;
using System.Configuration;
using System.IO;
using ObteVan.Connect.BuildInfo;

namespace ObteVan.Connect.Host.Shared
{
    public class Configuration : IConfiguration
    {
        private const string CompanyFolder = "ObteVan Software Services AB";
        private const string ProgramFolder = "ObteVanOnlineConnect";
        private const string ManifestFile = "Deployment.manifest";
        private const string SettingsFile = "Configuration.xml";

        public string ConfigFileName => "ObteVan.Connect.Host.exe.config";

        /// <summary>
        /// Builds the company and program folders under common application data; the manifest and
        /// Bin paths are built on top of this path.
        /// </summary>
        private string GetProgramFolder()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyFolder), ProgramFolder);
        }

        public string GetDeploymentManifestFile()
        {
            return Path.Combine(GetProgramFolder(), ManifestFile);
        }

        public string GetAutoUpdateApiEndpoint()
        {
            // The validator throws ApplicationException if the value is missing, blank, not
            // absolute, not HTTPS or outside the allowed domain.
            var url = ConfigurationManager.AppSettings["AutoUpdateApiEndpoint"];
            ConfigurationUrlValidator.ValidateConfigurationUrl(url, "AutoUpdateApiEndpoint");
            return url;
        }

        public string GetAuditApiEndpoint()
        {
            var url = ConfigurationManager.AppSettings["AuditApiEndpoint"];
            ConfigurationUrlValidator.ValidateConfigurationUrl(url, "AuditApiEndpoint");
            return url;
        }

        public string GetBinDirectory()
        {
            return Path.Combine(GetProgramFolder(), "Bin");
        }

        /// <summary>
        /// Builds the same program-folder path as GetProgramFolder, written out inline, then adds
        /// the settings file name.
        /// </summary>
        public string GetConfigurationFile()
        {
            return Path.Combine(Path.Combine(Path.Combine(Environment.
                                                              GetFolderPath(Environment.SpecialFolder.
                                                                                        CommonApplicationData),
                                                          CompanyFolder), ProgramFolder), SettingsFile);
        }

        public void EnsureApplicationDataDirectoryExists()
        {
            var companyFolderCommon = Path.Combine(Environment.
                                                       GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyFolder);
            // The company folder is checked and created first, then the program folder inside it.
            if (!Directory.Exists(companyFolderCommon))
            {
                Directory.CreateDirectory(companyFolderCommon);
            }
            var productFolderCommon = Path.Combine(companyFolderCommon, ProgramFolder);
            if (!Directory.Exists(productFolderCommon))
            {
                Directory.CreateDirectory(productFolderCommon);
            }
        }

        public bool GetIsAutoUpdateEnabled()
        {
            var enabled = ConfigurationManager.AppSettings["AutoUpdateEnabled"];
            // Only the exact lowercase "false" disables updates, so a missing key (null), "False"
            // or "0" all leave them enabled.
            if (enabled == "false")
            {
                return false;
            }
            return true;
        }

        public TimeSpan GetUpdateCheckInterval()
        {
            // Fixed at 15 minutes (0 hours, 15 minutes, 0 seconds); no app setting is read.
            return new TimeSpan(0, 15, 0);
        }
    }
}
