/*
 * Runs the agent as a console process. It sets up logging, brings up the configuration, license,
 * policy, scan, patch and DNS workers, then blocks on one shared ManualResetEvent. Ctrl+C, process
 * exit and, when Mono.Posix loads, SIGTERM or SIGINT all set that event. Main then stops the DNS,
 * patch, download, policy and license-monitoring workers in that order and shuts down log4net
 * before returning 0.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Agent.Core.Configuration;
using Agent.Core.Licensing;
using Agent.Core.Downloading;
using Agent.Core.Logging;
using Agent.Core.Patching;
using Agent.Core.Monitoring;
using Agent.Core.Policy;
using Agent.Core.Scanning;
using Agent.Core.SecDNS;
using Agent.Core.Updating;
using Belrabex.Utilities;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Agent.Core.Service
{
    /// <summary>
    /// The start: creates the workers, runs until Ctrl+C or SIGTERM, then stops them.
    /// </summary>
    public static class AgentService
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static int Main(string[] args)
        {
            // Logging comes first so every later startup step, including creation of the worker
            // instances below, can already write to the console and the file.
            ConfigureLogging();
            Logger.Info("Agent starting, data folder " + CommonAlvelioData.AlvelioCommonDataDirectory);

            // Directory values are set before any worker instance is first accessed below.
            Constants.Directories.SetValues(Constants.GenerateEnvs());
            var configWorker = ConfigWorker.Instance;
            Logger.Info("Agent id " + configWorker.AgentId);
            var licenseWorker = LicenseWorker.Instance;
            // Called only for its side effect; the returned value is discarded.
            LogWorker.Instance();
            LicensingMonitoringWorker.Instance.Start();
            Logger.Info("Licence type " + licenseWorker.GetLicenseType());
            var policyWorker = new PolicyWorker(UpdateWorker.Instance);
            policyWorker.Start();
            // Reading State also accesses the scan and system-monitor instances, so both exist
            // before the agent reports that it has started.
            Logger.Info("Scan worker " + ScanWorker.Instance.State + ", system monitor " + SysMonWorker.Instance.State);
            var patchWorker = PatchWorker.Instance;
            Logger.Info("Patch worker " + patchWorker.State);
            var secDnsWorker = new SecDNSWorker2();

            // Starts unsignalled; each stop source sets it, and a second Set on an event that is
            // already set changes nothing.
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the runtime from ending the process at once, so Main can run
                // its shutdown steps after WaitOne returns.
                e.Cancel = true;
                stop.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
            ListenForTermination(stop);

            Logger.Info("Agent started");
            // Blocks the main thread until any of the stop sources sets the event.
            stop.WaitOne();
            secDnsWorker.Stop();
            patchWorker.StopProcessMonitoring();
            DownloadManagerService.ShutDown();
            policyWorker.Stop();
            LicensingMonitoringWorker.Instance.Stop();
            Logger.Info("Agent stopped");
            // Runs last so the final stop message is written before the console and file appenders
            // are flushed and closed.
            LogManager.Shutdown();
            return 0;
        }

        /// <summary>
        /// Under Mono, SIGTERM and SIGINT are read through Mono.Posix when it is there.
        /// </summary>
        private static void ListenForTermination(ManualResetEvent stop)
        {
            try
            {
                // Loaded by strong name through reflection, so the agent has no compile-time
                // dependency on Mono.Posix; where it is missing, Load throws and the catch below
                // handles it.
                var posix = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                var signumType = posix.GetType("Mono.Unix.Native.Signum");
                var signalType = posix.GetType("Mono.Unix.UnixSignal");
                // The array must be typed as UnixSignal[] because the static WaitAny overload
                // looked up next takes exactly that parameter type.
                var signalsArray = Array.CreateInstance(signalType, 2);
                signalsArray.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM")), 0);
                signalsArray.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGINT")), 1);
                var waitAny = signalType.GetMethod("WaitAny", new[] {signalsArray.GetType()});
                new Thread(() =>
                {
                    // Blocks this background thread until either signal arrives; as a background
                    // thread it does not keep the process alive.
                    waitAny.Invoke(null, new object[] {signalsArray});
                    stop.Set();
                }) {IsBackground = true}.Start();
            }
            catch (Exception e)
            {
                // Any failure here, such as a missing assembly or type, is logged at debug level
                // only; Ctrl+C and process exit still stop the agent.
                Logger.Debug("No signal handling beyond Ctrl+C", e);
            }
        }

        private static void ConfigureLogging()
        {
            // One layout is shared by both appenders; ActivateOptions must run on it and on each
            // appender before use when log4net parts are built in code.
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();
            var console = new ConsoleAppender {Layout = layout};
            console.ActivateOptions();
            // Appends to logs/agent.log under the common data folder, so entries from earlier runs
            // are kept.
            var file = new FileAppender
            {
                Layout = layout,
                File = Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, "logs", "agent.log"),
                AppendToFile = true
            };
            file.ActivateOptions();
            // Attaches both appenders to the root logger, so every logger in the process writes to
            // both the console and the file.
            BasicConfigurator.Configure(console, file);
        }
    }
}
