// Stand-in for the vendor's ObteVan.Connect.FeatureLoader.dll, which the update server delivers
// into Bin. It has only the members the host calls; each call writes one line
// "<Method> <assembly version> <AppDomain friendly name>" to standard output and to
// FeatureLoader.log in the folder above Bin (the program folder).
using System;
using System.IO;

namespace ObteVan.Connect.FeatureLoader
{
    public class FeatureLoader
    {
        public void Validate()
        {
            Write("Validate");
        }

        public void Start()
        {
            Write("Start");
        }

        public void Stop()
        {
            Write("Stop");
        }

        private void Write(string method)
        {
            var line = $"{method} {GetType().Assembly.GetName().Version} {AppDomain.CurrentDomain.FriendlyName}";
            Console.WriteLine(line);
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(baseDirectory), "FeatureLoader.log"), line + Environment.NewLine);
        }
    }
}
