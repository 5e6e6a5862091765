/*
 * An immutable pair of a file name and its SHA-256 text, which may be empty.
 */
namespace ObteVan.Connect.Host.AutoUpdate
{
    public sealed class FileInfo
    {
        public FileInfo(string name, string sha256)
        {
            Name = name;
            Sha256 = sha256;
        }

        public string Name { get; }

        public string Sha256 { get; }
    }
}
