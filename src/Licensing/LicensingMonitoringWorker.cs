/*
 * Feeds activation keys to the license worker from key files in the common data directory and
 * renews the license on a timer. Start first processes any key files already present, then watches
 * the directory for new ones and starts a periodic timer that re-registers the current key as an
 * auto-renewal. A file's content is written to the blackboard activation key that the license
 * worker subscribes to. The State field makes each timer tick skip its work while a renewal is
 * running or after Stop.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Licensing;

namespace Agent.Core.Licensing
{
    using System.Diagnostics;
    using System.Timers;

    public class LicensingMonitoringWorker
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(LicensingMonitoringWorker));

        private FileSystemWatcher _watcher;
        private Timer _timer;
        private ILicenseWorker _licenseWorker;
        private IBlackBoard _blackBoard;
        /// <summary>
        /// WORKING allows a tick to renew, UPDATING marks a renewal in progress, and SLEEPING (set
        /// before Start and by Stop) blocks renewals.
        /// </summary>
        private WorkerState _state;
        private static volatile LicensingMonitoringWorker _instance;
        public enum WorkerState
        {
            WORKING,
            SLEEPING,
            UPDATING
        }

        public WorkerState State
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _state; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { _state = value; }
        }

        public static LicensingMonitoringWorker Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _instance; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            // The normal file is processed before the strict one, so when both exist the strict
            // key is published last with Strict set to true.
            SetLicenseByFile("license-key-file", false);
            const bool strict = true;
            SetLicenseByFile("strict-license-key-file", strict);

            // The filter matches both key file names. Files found this way do not change Strict,
            // so it keeps the value from the last file processed at start.
            _watcher = new FileSystemWatcher(CommonAlvelioData.AlvelioCommonDataDirectory,
                                                       "*license-key-file");
            _watcher.Created += OnWatcherChanged;
            _watcher.EnableRaisingEvents = true;

            State = WorkerState.WORKING;

            _timer = new Timer(CommonAlvelioData.License.LicenseMonitoringRenewInterval.TotalMilliseconds);
            _timer.Elapsed += OnLicenseMonitoringTimerExpired;
            _timer.Enabled = true;
            _timer.Start();

            // Run it it once
            OnLicenseMonitoringTimerExpired(null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetLicenseByFile(string fileName, bool strict = false)
        {
            var licenseFilePath = Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, fileName);

            if (File.Exists(licenseFilePath))
            {
                Log.DebugFormat("License file [{0}] found, strict [{1}]", fileName, strict);

                // Strict is set before the key is published, so the worker's key handler sees the
                // right mode.
                _licenseWorker.Strict = strict;

                // Reuses the watcher handler with a synthetic Created event, so files present at
                // start go through the same read-and-delete path.
                OnWatcherChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Created,
                                                               CommonAlvelioData.AlvelioCommonDataDirectory, fileName));
                return;
            }

            Log.DebugFormat(
                "License file [{0}] not found at [{1}]", fileName,
                licenseFilePath);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWatcherChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                var fi = new FileInfo(e.FullPath);
                // Only files under 100 bytes are treated as a key; larger ones are logged and
                // skipped.
                if (fi.Length < 100)
                {
                    Log.DebugFormat("License key file content [{0}]", e.FullPath);

                    var activationKey = File.ReadAllText(e.FullPath);
                    Log.DebugFormat("License activation key read [{0}]", activationKey);
                    _blackBoard.SetValue(CommonAlvelioData.BlackBoard.NonPolicyKeys.LicenseActivationKey, activationKey);
                }
                else
                {
                    Log.DebugFormat("License key file content too big! [{0}] [{1}]", e.FullPath, fi);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("De-serialization crushed!", ex);
            }
            finally
            {
                //Always delete path after we process it
                try
                {
                    // The file is deleted whether it was read, skipped or failed. Without this, a
                    // restart would reprocess the same key file.
                    File.Delete(e.FullPath);
                }
                catch (Exception ex)
                {
                    Log.Debug("de-serialization failed! cont...", ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            // Set first so a tick already running does not switch back to WORKING in its finally
            // block.
            State = WorkerState.SLEEPING;

            try
            {
                if (_timer != null)
                {
                    _timer.Elapsed -= OnLicenseMonitoringTimerExpired;
                    _timer.Enabled = false;
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                }

                if (_watcher != null)
                {
                    _watcher.Created -= OnWatcherChanged;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
            catch (Exception)
            {
            }

            _timer = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicensingMonitoringWorker(ILicenseWorker licenseWorker = null, IBlackBoard blackBoard = null)
        {
            State = WorkerState.SLEEPING;
            // Defaults to the license worker singleton; arguments let another worker or blackboard
            // be supplied.
            _licenseWorker = licenseWorker ?? LicenseWorker.Instance;
            _blackBoard = blackBoard ?? BlackBoard.Instance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLicenseMonitoringTimerExpired(object sender, ElapsedEventArgs e)
        {
            var state = State;
            // A tick runs only in WORKING, so a tick that fires while an earlier one is still
            // renewing (UPDATING) or after Stop (SLEEPING) does nothing.
            if (state.Equals(WorkerState.WORKING))
            {
                try
                {
                    State = WorkerState.UPDATING;

                    var key = string.Empty;
                    // With no license, an empty key is sent, which registers the free license.
                    if (_licenseWorker.GetLicense() != null)
                    {
                        key = _licenseWorker.GetLicense().ActivationKey;
                    }

                    // This calls the singleton directly, not the injected worker, with autorenewal
                    // true so the result is reported as AUTO_RENEWAL.
                    LicenseWorker.Instance.Register(key, true);
                }
                finally
                {
                    state = State;
                    // State is reread because Stop may have run during the renewal; WORKING is
                    // restored only if it did not.
                    if (!state.Equals(WorkerState.SLEEPING))
                    {
                        State = WorkerState.WORKING;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static LicensingMonitoringWorker()
        {
            // The type initializer creates the singleton, which forces the license worker
            // singleton and its first license load to be created first.
            _instance = new LicensingMonitoringWorker();
        }
    }


}
