/*
 * A Windows service that keeps the feature loader running and current. The constructor wires the
 * update chain: one configuration object and HTTP downloader feed a cached configuration provider,
 * a verifier and an audit logger into DeploymentUpdater. OnStart only launches the updater on its
 * own thread. The execution engine starts when the updater raises Started, which also starts
 * watching for a new Configuration.xml. An installed upgrade or a newly created configuration file
 * restarts the engine, and all starts, stops and restarts share one lock.
 */
using ObteVan.Connect.Host.AutoUpdate;
using ObteVan.Connect.Host.Caching;
using ObteVan.Connect.Host.Http;
using ObteVan.Connect.Host.Logging;
using ObteVan.Connect.Host.Shared;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Xml;

namespace ObteVan.Connect.Host
{
    public class ObteVanOnlineConnectService : ServiceBase
    {
        /// <summary>
        /// Monitor locks are reentrant, so RestartExecutionEngineIfRunning can hold this lock while
        /// the stop and start methods take it again.
        /// </summary>
        private object _syncRoot = new object();
        private Thread _updaterThread;
        private AutoUpdate.DeploymentUpdater _softwareUpdater;
        private ExecutionEngine _executionEngine;
        private FileSystemWatcher _configFileWatcher;
        private Shared.Configuration _configuration;
        private IContainer components;

        public ObteVanOnlineConnectService()
        {
            InitializeComponent();
            _configuration = new Shared.Configuration();
            var httpDownloader = new HttpDownloader();
            ICache cache = new Cache();
            var configurationProvider = new UpdateConfigurationProvider(httpDownloader, _configuration);
            var inMemoryProviderCachingDecorator = new UpdateConfigurationProviderCachingDecorator(cache, configurationProvider);
            var updateVerifier = new UpdateVerifier();
            var auditLogger = new AuditLogger(_configuration, new HttpClient());
            _softwareUpdater = new AutoUpdate.DeploymentUpdater(httpDownloader, _configuration, inMemoryProviderCachingDecorator, updateVerifier, auditLogger);
            // The handler only logs; the runtime still ends the process after an unhandled
            // exception.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            var message = $"An unknown error has occurred. Error message: {ex.Message}\r\n{ex.StackTrace}";
            Logger.LogEvent(true, message);
        }

        protected override void OnStart(string[] args)
        {
            StartSoftwareUpdater();
        }

        private void StartConfigurationFileWatcher()
        {
            string configurationFile = _configuration.GetConfigurationFile();

            _configFileWatcher = new FileSystemWatcher(Path.GetDirectoryName(configurationFile));
            _configFileWatcher.Filter = "Configuration.xml";
            // Only Created events are handled, so an in-place edit of Configuration.xml does not
            // trigger a restart.
            _configFileWatcher.Created += configurationFileWatcher_Created;
            _configFileWatcher.EnableRaisingEvents = true;
        }

        private void StartSoftwareUpdater()
        {
            _softwareUpdater.UpgradeInstalled += _softwareUpdater_UpgradeInstalled;
            _softwareUpdater.Started += PerformInitialStartup;

            // Run executes on a separate thread so that OnStart returns promptly to the service
            // control manager.
            _updaterThread = new Thread(_softwareUpdater.Run);

            _updaterThread.Start();
        }

        private void configurationFileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            bool isConfigurationComplete = false;

            // The file may still be being written when Created fires, so parsing is retried up to
            // 10 times, one second apart. Ten failures take about ten seconds and are logged, and
            // the engine keeps its current configuration.
            for (int i = 0; i < 10; i++)
            {
                isConfigurationComplete = GetConfigurationIsComplete();
                if (isConfigurationComplete)
                {
                    break;
                }
                Thread.Sleep(1000);
            }

            if (!isConfigurationComplete)
            {
                Logger.LogEvent(true, "Pelnetor AP Essentials Connect configuration could not be read.");
                return;
            }
            RestartExecutionEngineIfRunning();
        }

        /// <summary>
        /// Here, complete means the file parses as well-formed XML. Any exception, such as a
        /// sharing violation or truncated content, counts as incomplete.
        /// </summary>
        private bool GetConfigurationIsComplete()
        {
            try
            {
                string configurationFile = _configuration.GetConfigurationFile();
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(configurationFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The updater raises this through Started. If the engine throws, the watcher is not
        /// started and the exception propagates to the updater.
        /// </summary>
        private void PerformInitialStartup()
        {
            StartExecutionEngine();
            StartConfigurationFileWatcher();
        }

        private void _softwareUpdater_UpgradeInstalled()
        {
            RestartExecutionEngineIfRunning();
        }

        private void StartExecutionEngine()
        {
            lock (_syncRoot)
            {
                // The field is set before Run, so after a failed Run it still refers to that
                // engine, and a later restart or stop calls Stop on it.
                _executionEngine = new ExecutionEngine();
                try
                {
                    _executionEngine.Run();
                }
                catch (Exception ex)
                {
                    Logger.LogEvent(true, ex.Message);
                    throw;
                }
            }
        }

        public void RestartExecutionEngineIfRunning()
        {
            lock (_syncRoot)
            {
                // Null means initial startup has not happened yet, or the engine was stopped. A
                // restart before startup is dropped, and the initial start reads the current
                // configuration anyway.
                if (_executionEngine == null)
                {
                    return;
                }

                StopExecutionEngine();
                StartExecutionEngine();
            }
        }

        private void StopExecutionEngine()
        {
            lock (_syncRoot)
            {
                if (_executionEngine != null)
                {
                    _executionEngine.Stop();
                    _executionEngine = null;
                }
            }
        }

        protected override void OnStop()
        {
            // The updater and the watcher stop first so they cannot restart the engine during
            // shutdown.
            StopSoftwareUpdater();
            // Disposing the watcher stops its events. The null check covers a stop that happens
            // before initial startup created the watcher.
            _configFileWatcher?.Dispose();
            StopExecutionEngine();
        }

        private void StopSoftwareUpdater()
        {
            // SoftAbort asks the updater loop to end. The loop below polls 40 times at 250 ms,
            // waiting up to 10 seconds; then Abort forces any thread still running, and Join waits
            // for it to finish.
            _softwareUpdater.SoftAbort();

            for (int i = 0; i < 40; i++)
            {
                if (!_updaterThread.IsAlive)
                {
                    break;
                }

                Thread.Sleep(250);
            }

            _updaterThread.Abort();
            _updaterThread.Join();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Pelnetor AP Essentials Connect";
        }
    }
}
