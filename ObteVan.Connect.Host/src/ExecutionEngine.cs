/*
 * Starts the feature loader in a separate app domain rooted at the configured bin directory, and
 * tears it down again. Run builds the domain, creates a FeatureLoaderAppDomainHelper inside it,
 * then calls Validate and Start. Stop calls the helper's Stop and unloads the domain. The fields
 * are not cleared, and the service creates a fresh instance for each start.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Security.Policy;
using ObteVan.Connect.Host.AutoUpdate;
using ObteVan.Connect.Host.Shared;
using ObteVan.Connect.Host.LocalizeResources;

namespace ObteVan.Connect.Host
{
    internal class ExecutionEngine
    {
        private const string AppDomainName = "WebEye.Connect.ERPDomain";
        private FeatureLoaderAppDomainHelper _featureLoaderAppDomainHelper;
        private AppDomain _runnableAppDomain;

        public void Run()
        {
            var configuration = new ObteVan.Connect.Host.Shared.Configuration();
            var binDirectory = configuration.GetBinDirectory();

            try
            {
                var appConfigFile = Path.Combine(binDirectory, "app.config");
                // Shadow copying makes the domain load copies of the bin assemblies, so the files
                // on disk stay unlocked while the feature loader runs.
                var setup = new AppDomainSetup
                {
                    ApplicationBase = binDirectory,
                    PrivateBinPath = binDirectory,
                    ApplicationName = "ObteVan Online Connect feature loader",
                    ShadowCopyFiles = "true",
                    ShadowCopyDirectories = binDirectory,
                    ConfigurationFile = appConfigFile
                };

                var hostLocation = Assembly.GetExecutingAssembly().Location;
                var typeName = typeof(FeatureLoaderAppDomainHelper).FullName;
                _runnableAppDomain = AppDomain.CreateDomain(AppDomainName, null, setup);
                // This loads the host assembly into the new domain and builds the helper there.
                // Because the helper derives from MarshalByRefObject, the caller gets a proxy.
                _featureLoaderAppDomainHelper = (FeatureLoaderAppDomainHelper)_runnableAppDomain.CreateInstanceFromAndUnwrap(hostLocation, typeName);
                _featureLoaderAppDomainHelper.Validate();
                _featureLoaderAppDomainHelper.Start();
            }
            catch (Exception ex)
            {
                // Only missing-file errors are written to the event log here. Every failure still
                // unloads the domain and is rethrown with its original stack.
                if (ex is FileNotFoundException)
                {
                    Logger.LogEvent(true, ErrorResources.UnableToStartServiceUrlOrFile + " " + ex.Message + ex.StackTrace);
                }

                try
                {
                    if (_runnableAppDomain != null)
                    {
                        AppDomain.Unload(_runnableAppDomain);
                    }
                }
                catch
                {
                }
                throw;
            }
        }

        public void Stop()
        {
            if (_featureLoaderAppDomainHelper != null)
            {
                _featureLoaderAppDomainHelper.Stop();
            }

            if (_runnableAppDomain != null)
            {
                AppDomain.Unload(_runnableAppDomain);
            }
        }
    }
}
