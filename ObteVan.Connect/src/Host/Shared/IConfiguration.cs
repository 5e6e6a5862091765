/*
 * Declares the folder paths, the folder setup step, the validated endpoints and the auto-update
 * settings that the host reads from its configuration.
 */
using System;

namespace ObteVan.Connect.Host.Shared
{
    public interface IConfiguration
    {
        string ConfigFileName { get; }

        void EnsureApplicationDataDirectoryExists();

        string GetBinDirectory();

        string GetDeploymentManifestFile();

        string GetAutoUpdateApiEndpoint();

        string GetAuditApiEndpoint();

        bool GetIsAutoUpdateEnabled();

        TimeSpan GetUpdateCheckInterval();
    }
}
