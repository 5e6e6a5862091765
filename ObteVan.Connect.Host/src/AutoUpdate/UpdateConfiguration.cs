/*
 * Immutable holder for one set of update settings: the base location of the manifest and files,
 * the signature checking mode, and up to two Base64 certificates used as public keys. The
 * constructor stores the values without checking them.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    public sealed class UpdateConfiguration
    {
        public string Location { get; }

        public SignatureCheckingMode SignatureCheckingMode { get; }

        public string PublicKeyBase64EncodedPrimary { get; }

        public string PublicKeyBase64EncodedSecondary { get; }

        public UpdateConfiguration(string location, SignatureCheckingMode signatureCheckingMode, 
            string publicKeyBase64EncodedPrimary, string publicKeyBase64EncodedSecondary)
        {
            Location = location;
            this.SignatureCheckingMode = signatureCheckingMode;
            PublicKeyBase64EncodedPrimary = publicKeyBase64EncodedPrimary;
            PublicKeyBase64EncodedSecondary = publicKeyBase64EncodedSecondary;
        }
    }
}
