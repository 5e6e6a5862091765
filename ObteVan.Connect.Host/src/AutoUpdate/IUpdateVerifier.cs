/*
 * Contract for checking a downloaded manifest's signature and the downloaded module files against
 * it.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    public interface IUpdateVerifier
    {
        void VerifyManifest(string manifestFilePath, string publicKeyBase64EncodedPrimary, 
            string publicKeyBase64EncodedSecondary);

        void VerifyModules(string modulesPath, IDeploymentManifest manifest);
    }
}
