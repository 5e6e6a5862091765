/*
 * Exposes the files that a deployment manifest declares, for verification.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    using System.Collections.Generic;

    public interface IDeploymentManifest
    {
        ICollection<FileInfo> Files { get; }
    }
}
