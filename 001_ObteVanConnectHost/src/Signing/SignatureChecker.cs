namespace ObteVan.Connect.Host.Signing
{
    public class SignatureChecker
    {
        public bool IsFileSignedBy(string filename, string expectedSigner)
        {
            return IsFileSignedBy(filename, expectedSigner, false);
        }

        public bool IsFileSignedBy(string filename, string expectedSigner, bool startsWithAllowed)
        {
            return true;
        }
    }
}
