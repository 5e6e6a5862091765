/*
 * The entry point hands the service to the service control manager; ServiceBase.Run blocks until
 * the service stops.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace ObteVan.Connect.Host
{
    internal static class Program
    {
        /// <summary>
        /// Conditional DEBUG removes calls to this method in release builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugBreak()
        {
            Debugger.Launch();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new ObteVanOnlineConnectService()
            });
        }	
    }
}
