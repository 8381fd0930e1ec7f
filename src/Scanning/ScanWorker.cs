/*
 * Runs inventory scans that walk the entries of two cached XML catalogs and sort each one as
 * malware or as software. Installed items are gathered into lists and counters, which are then
 * synced into the current system state and written to the logs. The constructor subscribes
 * handlers that keep the scanning flag, the detection flags and the timer interval up to date. The
 * timer callback only calls StartScan, and StartScan uses State to refuse a second scan while one
 * is WORKING. CancelScan sets a flag that the entry loop checks. Subscribers follow a scan through
 * the OnStarted, OnProgressChanged, OnCompleted and OnCancelled delegate fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Agent.Core.Logging;
using Agent.Core.Malwares;
using Agent.Core.Softwares;
using Agent.Core.SystemStates;
using Agent.Core.XMLCatalogs;

using Belrabex.Utilities.BlackBoard;
using static Belrabex.Utilities.CommonAlvelioData.BlackBoard;
using Belrabex.Utilities.Logging.StatsLog;
using Belrabex.Utilities.Policy;

using log4net;

using Malware = Agent.Core.Malwares.Malware;

namespace Agent.Core.Scanning
{
    /// <summary>
    /// Usually reached through Instance, but the public constructor also lets a caller pass a
    /// different blackboard.
    /// </summary>
    public class ScanWorker
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum WorkerState
        {
            WORKING,
            SLEEPING
        }

        /// <summary>
        /// Created the first time Instance is read and returned on every later read.
        /// </summary>
        private static ScanWorker _instance;

        /// <summary>
        /// Built with the single-argument Timer constructor, so it has no due time and does not
        /// fire until a policy handler calls Change.
        /// </summary>
        private readonly Timer _scanTimer;

        private IBlackBoard _blackBoard;

        /// <summary>
        /// Holds INVALID until AgentIdChangedHandler stores a value. It tags the stats log of each
        /// scan and each installed-software change entry.
        /// </summary>
        private string _agentId;

        /// <summary>
        /// Both detection flags come from the malware-detection policy setting, and AddSoftwareApps
        /// adds banker catalog entries only when both are true.
        /// </summary>
        private bool _hasDetectionFeature;

        private bool _hasScanningFeature;

        private PolicyWrapper _policyWrapper;

        /// <summary>
        /// Mirrors the scanning-feature policy value. While it is false, StartScan fires
        /// OnCancelled and returns without scanning.
        /// </summary>
        private bool _scanningEnabled;
        // Set by CancelScan; the running scan stops at its next entry.
        private volatile bool _cancelRequested;

        /// <summary>
        /// Stored so that turning scanning on can restart the timer with the last interval
        /// received. Before any interval arrives it is TimeSpan.Zero, which makes the timer fire
        /// once right away and not repeat.
        /// </summary>
        private TimeSpan _scanInterval;

        public static ScanWorker Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _instance ?? (_instance = new ScanWorker()); }
        }

        /// <summary>
        /// These five totals are zeroed by ResetCounters at the start of each scan and raised by
        /// ScanApp. SetSystemState copies them into the system state and LogEvents writes them to
        /// the summary log.
        /// </summary>
        private int _totalKnownInstalledSoftware;

        private int _totalKnownPatchedSoftware;

        private int _totalKnownInstalledMalware;

        private int _totalNumberOfVulnerableSoftware;

        private int _totalNumberOfDetectedMalware;

        /// <summary>
        /// These are public delegate fields, not events, so any caller can replace or clear them.
        /// The Fire helpers check for null and log any exception a handler throws.
        /// </summary>
        public OnCancelled OnCancelled;

        public OnCompleted OnCompleted;

        public OnProgressChanged OnProgressChanged;

        public OnStarted OnStarted;

        public WorkerState State { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScanWorker(IBlackBoard blackBoard = null)
        {
            _agentId = CommonDataStoreKeys.INVALID;
            // Falls back to the shared BlackBoard when no blackboard is passed, which is what
            // Instance does.
            _blackBoard = blackBoard ?? BlackBoard.Instance;

            _policyWrapper = new PolicyWrapper(_blackBoard);
            State = WorkerState.SLEEPING;
            _scanTimer = new Timer(ScanTimerCallback);

            // The interval handler moves the timer only while scanning is enabled, and the feature
            // handler uses the stored interval. Whichever setting arrives first, the timer ends up
            // running with the latest interval.
            IPolicySetting<TimeSpan> scanInterval = _policyWrapper.Get<TimeSpan>(PolicyKeys.ScanInterval);
            scanInterval.Subscribe(ScanIntervalPolicySettingsChangedHandler);

            IPolicySetting<bool> isScanningFeature = _policyWrapper.Get<bool>(PolicyKeys.ScanningFeature);
            isScanningFeature.Subscribe(ScanningFeatureFlagChangedHandler);

            IPolicySetting<bool> isMalwareDetectionFeature = _policyWrapper.Get<bool>(PolicyKeys.MalwareDetectionFeature);
            isMalwareDetectionFeature.Subscribe(MalwareEnabledFlagChangedHandler);

            _blackBoard.Subscribe<string>(NonPolicyKeys.AgentID, AgentIdChangedHandler);
            // Every change to installed software in the current state is written to the stats log
            // by SystemStateInstalledSoftwareStateChanged, whether or not a scan is running.
            SystemStateService.Singleton.GetCurrentState().InstalledSoftwareStateChanged += SystemStateInstalledSoftwareStateChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartScan()
        {
            if (!_scanningEnabled)
            {
                _log.DebugFormat("Will not scan because the Scanning feature has been disabled.");

                if (OnCancelled != null)
                {
                    OnCancelled();
                }
                
                return;
            }

            // A request that arrives while State is WORKING is dropped here, and unlike the
            // disabled case it does not fire OnCancelled.
            if (!State.Equals(WorkerState.SLEEPING))
            {
                _log.DebugFormat("Scan has been triggered while it's already running. Will not trigger another one.");
                return;
            }

            State = WorkerState.WORKING;
            // The flag is cleared only after State is set, so a cancel request left over from an
            // earlier scan cannot stop this one.
            _cancelRequested = false;

            try
            {
                var statsLog = new ScanEventStatsLog(_agentId);
                _log.Debug("Scan started @ " + DateTime.Now);

                LogWorker.Instance().WriteToLog(ScanningMessages.SCAN_STARTED, String.Empty, LogCategory.USER, LogEventType.SCANNER);
                ResetCounters();

                int progressPercent = 0;
                double division = 0;

                XMLCatalog bankerXMLCatalog, patchXMLCatalog;

                // If reading either cached catalog throws, the scan ends without firing OnStarted
                // or OnCompleted. The finally block still returns State to SLEEPING.
                try
                {
                    bankerXMLCatalog = XmlCatalogManager.Instance.CachedBankerCatalog;
                    patchXMLCatalog = XmlCatalogManager.Instance.CachedPatchCatalog;
                }
                catch (Exception ex)
                {
                    _log.Warn(ScanningMessages.SCAN_FAILED_REASON, ex);
                    return;
                }

                SystemState systemState = SystemStateService.Singleton.GetCurrentState();

                List<BaseSoftware> installedSoftware = new List<BaseSoftware>();
                List<Malware> detectedMalware = new List<Malware>();

                FireOnStarted();

                // Only a null patch catalog skips the loop; a null banker catalog is handled
                // inside AddSoftwareApps. In the else branch the state is not synced, but progress
                // 100 and OnCompleted still fire.
                if (patchXMLCatalog != null)
                {
                    ArrayList applicationLists = new ArrayList();
                    applicationApp tempApp = null;

                    FireOnProgressChanged(0);

                    // Banker entries are appended first without duplicate checks. Patch catalog
                    // entries are then added only if ArrayList.Contains, which compares with
                    // Equals, does not already find them.
                    AddSoftwareApps(applicationLists, bankerXMLCatalog);
                    AddMalwareApps(applicationLists, patchXMLCatalog);

                    // For example, 40 entries give 2.5 percent per entry. With no entries the
                    // division gives infinity, but the loop body never runs, so the value is never
                    // used.
                    division = 100.0 / applicationLists.Count;

                    // A cancelled scan stops at the next entry and leaves the system state as it was.
                    for (int index = 0; index < applicationLists.Count && !_cancelRequested; index++)
                    {
                        try
                        {
                            tempApp = (applicationApp)applicationLists[index];

                            ScanApp(tempApp, installedSoftware, detectedMalware, statsLog);
                        }
                        catch (Exception ex)
                        {
                            _log.Debug(ScanningMessages.EXCEPTION_SCANNING, ex);
                        }

                        // Convert.ToInt32 rounds to the nearest integer, with halves going to the
                        // even one. With 40 entries, index 3 gives 10 and index 7 gives 20. With 3
                        // entries, 33.3 and 66.7 become 33 and 67, so only the final 100 is
                        // reported.
                        progressPercent = Convert.ToInt32(division * (index + 1));

                        // 100 is left out because it is fired once after the loop. Multiples of 10
                        // skipped by rounding are never reported: 7 entries give 14, 29, 43, 57,
                        // 71, 86, so none are.
                        if ((progressPercent >= 0 && progressPercent < 100) && (progressPercent % 10 == 0))
                        {
                            FireOnProgressChanged(progressPercent);
                        }
                    }

                    // A cancelled scan returns before syncing, so OnCompleted, the summary logs
                    // and the stats log are all skipped. CancelScan has already fired OnCancelled.
                    if (_cancelRequested)
                    {
                        return;
                    }

                    // The lists built by ScanApp are synced into the state's inventories, and
                    // SetSystemState then writes the counters and the scan time.
                    systemState.SynchInstalledSoftwares(installedSoftware);
                    systemState.SynchDetectedMalwares(detectedMalware);
                    SetSystemState(systemState);
                }
                else
                {
                    _log.Debug(ScanningMessages.COULD_NOT_UPDATE_INVENTORY);
                }

                FireOnProgressChanged(100);
                FireOnCompleted();
                LogEvents();
                LogDetectedMalware(detectedMalware);
                LogInstalledPatchedSoftware(installedSoftware);

                _log.Debug("Scan completed @ " + DateTime.Now + " scanned");

                LogWorker.Instance().WriteToStatsLog(statsLog);
            }
            finally
            {
                // Runs on every exit path, including the early returns for a catalog failure and
                // for cancellation.
                State = WorkerState.SLEEPING;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetCounters()
        {
            _totalKnownInstalledSoftware = 0;
            _totalKnownPatchedSoftware = 0;
            _totalKnownInstalledMalware = 0;
            _totalNumberOfVulnerableSoftware = 0;
            _totalNumberOfDetectedMalware = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FireOnStarted()
        {
            if (OnStarted != null)
            {
                try
                {
                    OnStarted();
                }
                catch (Exception ex)
                {
                    _log.Debug(ScanningMessages.EXCEPTION_FIRING_STARTED, ex);
                }
            }
        }

        /// <summary>
        /// Skips entries already in the list, so an entry present in both catalogs is scanned once.
        /// xmlCatalog must not be null, and StartScan checks that before calling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddMalwareApps(ArrayList applicationLists, XMLCatalog xmlCatalog)
        {
            if (xmlCatalog.app != null)
            {
                foreach (applicationApp app in xmlCatalog.app)
                {
                    if (!applicationLists.Contains(app))
                    {
                        applicationLists.Add(app);
                    }
                }
            }
        }

        /// <summary>
        /// Adds every entry, duplicates included, and adds nothing unless both detection flags are
        /// set and the catalog and its app array exist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddSoftwareApps(ArrayList applicationLists, XMLCatalog xmlCatalog)
        {
            if (_hasScanningFeature && _hasDetectionFeature && xmlCatalog != null && xmlCatalog.app != null)
            {
                foreach (applicationApp app in xmlCatalog.app)
                {
                    applicationLists.Add(app);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSystemState(SystemState systemState)
        {
            systemState.MonitoredSoftwareCount = _totalKnownInstalledSoftware;
            systemState.MonitoredMalwareCount = _totalKnownInstalledMalware;
            systemState.PatchedSoftwareCount = _totalKnownPatchedSoftware;
            systemState.VulnerableSoftwareCount = _totalNumberOfVulnerableSoftware;
            systemState.DetectedMalwareCount = _totalNumberOfDetectedMalware;
            // Stamped only on a scan that reaches the sync step, so cancelled scans and scans
            // without a patch catalog leave the previous date.
            systemState.LastScanDate = DateTime.Now;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FireOnProgressChanged(int progressPercentage)
        {
            if (OnProgressChanged != null)
            {
                try
                {
                    OnProgressChanged(progressPercentage);
                }
                catch (Exception ex)
                {
                    _log.Debug(ScanningMessages.EXCEPTION_FIRING_PROGRESS, ex);
                }
            }
        }

        /// <summary>
        /// Unlike the other Fire helpers, this one logs when no handler is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FireOnCompleted()
        {
            if (OnCompleted != null)
            {
                try
                {
                    OnCompleted();
                }
                catch (Exception ex)
                {
                    _log.Debug(ScanningMessages.EXCEPTION_FIRING_COMPLETED, ex);
                }
            }
            else
            {
                _log.Debug("OnCompleted handler is null when trying to fire it");
            }
        }

        /// <summary>
        /// For 2 detected malware, 3 vulnerable and 5 patched software, the detail text reads "2
        /// malware(s) 3 patches, 5".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogEvents()
        {
            LogWorker.Instance().WriteToLog(ScanningMessages.TOTAL_BANKERS_DETECTED,
                                            _totalNumberOfDetectedMalware + " malware(s) " + _totalNumberOfVulnerableSoftware + " patches, " +
                                            _totalKnownPatchedSoftware, LogCategory.USER, LogEventType.SCANNER);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogDetectedMalware(IEnumerable<Malware> detectedMalware)
        {
            foreach (Malware malware in detectedMalware)
            {
                LogWorker.Instance().WriteToLog(ScanningMessages.BANKER_DETECTED, malware.Name, LogCategory.USER_STATS, LogEventType.BANKERS_DETECTED);
            }
        }

        /// <summary>
        /// Only software whose status is PATCHED is logged; vulnerable entries in the same list are
        /// skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogInstalledPatchedSoftware(IEnumerable<BaseSoftware> installedSoftware)
        {
            foreach (BaseSoftware software in installedSoftware)
            {
                if (software.Status == BaseSoftware.SoftwareStatus.PATCHED)
                {
                    LogWorker.Instance()
                             .WriteToLog(ScanningMessages.BANKER_IS_PATCHED, software.Name + " was upgraded to " + software.Version, LogCategory.USER_STATS,
                                         LogEventType.SCANNER);
                }
            }
        }

        /// <summary>
        /// Fires OnCancelled even when no scan is running, and in that case only the handler call
        /// has any effect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelScan()
        {
            // The running scan ends itself, so State stays WORKING until it has and no second scan
            // can start meanwhile.
            if (State.Equals(WorkerState.WORKING))
            {
                _cancelRequested = true;
            }

            if (OnCancelled != null)
            {
                OnCancelled();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the timer fires, so scans started this way run
        /// off the caller's thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanTimerCallback(object state)
        {
            StartScan();
        }

        /// <summary>
        /// An entry whose type is MALWARE in any letter case counts toward the malware totals;
        /// every other type is treated as software. For software, the upper-cased name picks a
        /// specialised class, with GenericSoftware for all others. Only installed items reach the
        /// result lists and the stats log.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanApp(applicationApp app, ICollection<BaseSoftware> installedSoftware, ICollection<Malware> detectedMalware, ScanEventStatsLog statsLog)
        {
            // If app.type is null this throws before any counter changes, and StartScan's loop
            // logs the exception and moves on.
            string softwareType = app.type.ToUpper();
            BaseSoftware bankerSoftware;
            Malware malware;
            App appStat;

            switch (softwareType)
            {
                case "MALWARE":

                    _totalKnownInstalledMalware++;
                    malware = new Malware(app);

                    // Every malware entry raises the known count, but only installed ones raise
                    // the detected count and reach the result list.
                    if (malware.IsInstalled)
                    {
                        _totalNumberOfDetectedMalware++;

                        detectedMalware.Add(malware);

                        statsLog.Malware.Add(new Belrabex.Utilities.Logging.StatsLog.Malware(malware.ID, malware.Name, malware.Location, malware.MD5Value));
                    }

                    break;
                default:

                    _totalKnownInstalledSoftware++;

                    switch (app.name.ToUpper())
                    {
                        case "MICROSOFT INTERNET EXPLORER":
                            bankerSoftware = new MicrosoftIESoftware(app);
                            break;
                        case "WINDOWS MEDIA PLAYER":
                            bankerSoftware = new MicrosoftWMPSoftware(app);
                            break;
                        case "MICROSOFT MDAC":
                            bankerSoftware = new MicrosoftMDACSoftware(app);
                            break;
                        default:
                            bankerSoftware = new GenericSoftware(app);
                            break;
                    }

                    if (bankerSoftware.IsInstalled)
                    {
                        appStat = new App(bankerSoftware.ID, bankerSoftware.Name, bankerSoftware.Version, bankerSoftware.Status.ToString());

                        // The constructor call above already passes Version, so this line only
                        // repeats that assignment when the version is not null.
                        if (bankerSoftware.Version != null)
                        {
                            appStat.Version = bankerSoftware.Version;
                        }

                        statsLog.Applications.Add(appStat);

                        if (bankerSoftware.Status.Equals(BaseSoftware.SoftwareStatus.PATCHED))
                        {
                            _totalKnownPatchedSoftware++;
                        }
                        else
                        {
                            if (bankerSoftware.Status.Equals(BaseSoftware.SoftwareStatus.VULNERABLE))
                            {
                                // The first patch whose "name version" string is not found in
                                // InstalledKBs supplies the download URL. With no installed KBs,
                                // the first patch is used. If every patch is already installed,
                                // DownloadUrl keeps its earlier value.
                                var patches = SoftwarePatchesService.Singleton.GetPatchesBySoftware(bankerSoftware);

                                foreach (BaseSoftware patch in patches)
                                {
                                    if (bankerSoftware.InstalledKBs.Count > 0)
                                    {
                                        if (bankerSoftware.InstalledKBs.Contains(patch.Name + " " + patch.Version))
                                        {
                                            continue;
                                        }

                                        bankerSoftware.DownloadUrl = patch.DownloadUrl;

                                        break;
                                    }
                                    else
                                    {
                                        bankerSoftware.DownloadUrl = patch.DownloadUrl;
                                        break;
                                    }
                                }

                                // One patch that cannot be auto-patched is enough to mark the
                                // software as not auto-patchable. This loop never sets the flag to
                                // true.
                                foreach (BaseSoftware patch in patches)
                                {
                                    if (patch.CanAutoPatch == false)
                                    {
                                        bankerSoftware.CanAutoPatch = false;

                                        break;
                                    }
                                }
                            }

                            // Any installed software whose status is not PATCHED is counted here,
                            // even when its status is not VULNERABLE.
                            _totalNumberOfVulnerableSoftware++;
                        }

                        installedSoftware.Add(bankerSoftware);
                    }

                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AgentIdChangedHandler(ChangeType changeType, string key, string value)
        {
            _agentId = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanIntervalPolicySettingsChangedHandler(object sender, PolicyChangedEventArgs<TimeSpan> eventArgs)
        {
            // The interval is stored even while scanning is off, so
            // ScanningFeatureFlagChangedHandler can use it later.
            _scanInterval = eventArgs.PolicySetting.GetValue();

            // Convert.ToInt32 throws OverflowException for intervals longer than Int32.MaxValue
            // milliseconds, about 24.8 days. While scanning is disabled the timer stays stopped;
            // enabling it starts the timer with this interval.
            if (_scanningEnabled)
                _scanTimer.Change(Convert.ToInt32(eventArgs.PolicySetting.GetValue().TotalMilliseconds),
                              Convert.ToInt32(eventArgs.PolicySetting.GetValue().TotalMilliseconds));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanningFeatureFlagChangedHandler(object sender, PolicyChangedEventArgs<bool> eventArgs)
        {
            _scanningEnabled = eventArgs.PolicySetting.GetValue();

            if (_scanningEnabled)
            {
                // Turning scanning on starts a full interval's countdown, so the first timed scan
                // comes one interval later, not right away.
                _scanTimer.Change(_scanInterval, _scanInterval);
            }
            else
            {
                // This stops both the due time and the period.
                _scanTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MalwareEnabledFlagChangedHandler(object sender, PolicyChangedEventArgs<bool> eventArgs)
        {
            // Both flags come from the same setting: whether the license offers the feature, and
            // whether the policy turns it on.
            _hasScanningFeature = eventArgs.PolicySetting.LicenseFeatureAvailable;
            _hasDetectionFeature = eventArgs.PolicySetting.GetValue();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SystemStateInstalledSoftwareStateChanged(object sender, InstalledSoftwareStateChangedEventHandlerArgs e)
        {
            // Writes a stats entry only when the event carries a state and the agent ID is not
            // empty; otherwise it logs a warning containing both values.
            if (e.SystemState != null && _agentId != null && !string.IsNullOrEmpty(_agentId))
            {
                LogWorker.Instance().WriteToStatsLog(SystemState.FromSystemState(_agentId, e.SystemState));
            }
            else
            {
                _log.Warn("Installed software state could not be logged" + e.SystemState + " " + _agentId);
            }
        }
    }
}
