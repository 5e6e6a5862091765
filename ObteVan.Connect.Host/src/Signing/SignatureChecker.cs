using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace ObteVan.Connect.Host.Signing
{
    public class SignatureChecker
    {
        private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";

        public bool IsFileSignedBy(string filename, string expectedSigner)
        {
            return IsFileSignedBy(filename, expectedSigner, false);
        }

        /// <summary>
        /// True when the file carries an Authenticode signature that verifies, whose certificate chain
        /// is trusted, whose signed hash matches the file, and whose signer's name equals (or, when
        /// startsWithAllowed, starts with) expectedSigner, ignoring case.
        /// </summary>
        public bool IsFileSignedBy(string filename, string expectedSigner, bool startsWithAllowed)
        {
            try
            {
                byte[] file = File.ReadAllBytes(filename);
                // The offset at 0x3C points at the four-byte PE signature, followed by the 20-byte
                // COFF header. For example, 0x80 gives an optional header at 152, checksum at 216
                // and, for PE32, the directory entry at 280.
                int optionalHeader = BitConverter.ToInt32(file, 0x3C) + 24;
                int checksum = optionalHeader + 64;
                // The certificate table's directory entry; PE32+ has 16 more bytes of header before it.
                int securityDirectory = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == 0x20B ? 144 : 128);
                int certificateTable = BitConverter.ToInt32(file, securityDirectory);
                int certificateTableSize = BitConverter.ToInt32(file, securityDirectory + 4);
                // A zero table address means the file carries no signature.
                if (certificateTable == 0)
                {
                    return false;
                }

                // The table's first entry is a WIN_CERTIFICATE: its length, revision and type, then
                // the PKCS #7 SignedData.
                var signedCms = new SignedCms();
                // The entry's length includes its own eight-byte header.
                int signedDataLength = BitConverter.ToInt32(file, certificateTable) - 8;
                signedCms.Decode(file.Skip(certificateTable + 8).Take(signedDataLength).ToArray());
                // Passing false makes the certificate chain be validated along with the signature.
                signedCms.CheckSignature(false);
                // Only the first signer is checked.
                SignerInfo signer = signedCms.SignerInfos[0];

                // The signed content ends with the hash of the file without its checksum, the
                // certificate table's directory entry and the table itself.
                using (HashAlgorithm hash = HashAlgorithm.Create(signer.DigestAlgorithm.FriendlyName))
                {
                    // Each skipped range is excluded because signing changes it after the hash is
                    // taken.
                    hash.TransformBlock(file, 0, checksum, null, 0);
                    hash.TransformBlock(file, checksum + 4, securityDirectory - checksum - 4, null, 0);
                    hash.TransformBlock(file, securityDirectory + 8, certificateTable - securityDirectory - 8, null, 0);
                    hash.TransformFinalBlock(file, certificateTable + certificateTableSize,
                        file.Length - certificateTable - certificateTableSize);
                    byte[] content = signedCms.ContentInfo.Content;
                    // The digest sits at the end of the content, so only its last bytes are
                    // compared.
                    if (signedCms.ContentInfo.ContentType.Value != SpcIndirectDataOid ||
                        !content.Skip(content.Length - hash.Hash.Length).SequenceEqual(hash.Hash))
                    {
                        return false;
                    }
                }

                // SimpleName is the subject's common name when it has one.
                string signerName = signer.Certificate.GetNameInfo(X509NameType.SimpleName, false);
                return startsWithAllowed
                    ? signerName.StartsWith(expectedSigner, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(signerName, expectedSigner, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // An unreadable, malformed, unsigned or untrusted file is not signed by anyone.
                return false;
            }
        }
    }
}
