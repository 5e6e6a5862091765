/*
 * An installer that InstallUtil discovers through RunInstaller. It refuses to install when the
 * Application event log will not overwrite old entries, and it starts the service once
 * installation commits.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ObteVan.Connect.Host
{
    [RunInstaller(true)]
    public partial class ServiceInstaller : Installer
    {
        public ServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);           

            System.Diagnostics.EventLog applicationLog = new System.Diagnostics.EventLog("Application");

            // With DoNotOverwrite set, a full Application log rejects new entries, and Logger
            // writes there while ignoring failures.
            if (applicationLog.OverflowAction == System.Diagnostics.OverflowAction.DoNotOverwrite)
            {
                throw new InstallException("Please change the Application event log properties to overwrite events when full.");
            };
        }

        protected override void OnCommitted(System.Collections.IDictionary savedState)
        {
            // The name must match the one the installer registers. Start returns without waiting
            // for the service to reach the running state.
            using (var sc = new ServiceController("ObteVanOnlineConnect"))
            {
                sc.Start();
            }
        }

    }
}
