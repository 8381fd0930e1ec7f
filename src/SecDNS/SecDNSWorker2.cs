/*
 * Keeps the DNS servers of one network adapter, the first in binding order, pointed at the secure
 * DNS bind address while the feature is available and enabled, and restores that adapter's earlier
 * servers when it is not. Policy and blackboard subscriptions feed a state manager whose callbacks
 * start or stop monitoring and switch the IsEnabled property. Monitoring runs two timers plus the
 * NetworkChange events: the DNS check path picks the controlled adapter again through
 * ProcessChanges, while the connection path probes the server and releases or retakes the adapter
 * after repeated failures. Both paths share controlledAdapter, dnsBackups, lastEffectiveDns and
 * the flags under syncObject, taken with TryEnter so an overlapping run is skipped. DNS writes go
 * through SetDNS, which falls back to the registry storage, while CleanupSettingsWork writes the
 * registry directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using DebugFlags = Belrabex.Utilities.Configuration.DebugFlags;
using Belrabex.Utilities.DNS;
using Belrabex.Utilities.Policy;
using Belrabex.Utilities.State;
using log4net;
using BlackBoardExtensions = Belrabex.Utilities.BlackBoard.Extensions;
using CommonAlvelioData = Belrabex.Utilities.CommonAlvelioData;

namespace Agent.Core.SecDNS
{
    /// <summary> The SecureDNSWorker redirects the DNS servers of the controlled network adapter to the secure DNS server </summary>
    /// <remarks>Policy toggles altering any managed dns settings on clients </remarks>
    public class SecDNSWorker2 : IDisposable
    {
        #region Required Variables
        /// <summary>
        /// logger
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary> DNS client info last in effect on the controlled network adapter </summary>
        private DnsClientInfoBase lastEffectiveDns;

        /// <summary> Object for storing and retriving original dns setting data </summary>
        private readonly NetworkSettingsRegistryStorage regStorage;

        /// <summary>
        /// is used to run our checked DNS work in a separate thread, to not block the event thread
        /// </summary>
        private Timer checkDnsTimer;

        /// <summary>
        /// backups of the dns settings of the interfaces secure dns was set on
        /// </summary>
        private readonly List<AdapterDnsBackup> dnsBackups;

        /// <summary>
        /// blackboard instance
        /// </summary>
        private readonly IBlackBoard _blackBoard;

        /// <summary>
        /// state manager combining policy and running states
        /// </summary>
        private readonly StateManager _stateManager;

        /// <summary>
        /// Secure dns settings enabled?
        /// </summary>
        private bool isEnabled;

        /// <summary>
        /// The network interface we have currently taken control of
        /// </summary>
        private NetworkInterface controlledAdapter;

        /// <summary> The sync object to lock on </summary>
        private readonly object syncObject;

        /// <summary>
        /// Set while the secure dns server is considered down
        /// </summary>
        private bool rogueAppRunning;

        /// <summary>
        /// Set while an enabled state change is applied, prevents unnecessary problems being reported
        /// </summary>
        private bool iSetFlag;

        /// <summary>
        /// Set when the dns of the controlled adapter was found overridden
        /// </summary>
        private bool iChangeFlag;

        /// <summary>
        /// list of handlers to unsubscribe on disposal
        /// </summary>
        private List<Action> handlersList;

        /// <summary>
        /// interfaces found outside of the binding order
        /// </summary>
        private readonly List<NetworkInterface> subscribedNetworkInterfaces;

        /// <summary>
        /// Integer Counter which is incremented when the secure dns server doesn't respond
        /// </summary>
        private int failureCount;

        /// <summary>
        /// is used to check the connection to the secure dns server
        /// </summary>
        private Timer connectionCheckTimer;

        /// <summary>
        /// policy access
        /// </summary>
        private PolicyWrapper Policy;

        /// <summary>
        /// number of failed checks tolerated before the secure dns server is considered down
        /// </summary>
        private int DownCount;
        #endregion

        #region Required Methods
        /// <summary>
        /// OS description read by ByBindingOrder; its Base string, split on spaces, decides whether
        /// PPP interfaces are moved to the front of the list.
        /// </summary>
        private static readonly OSInfo OSInfo = new OSInfo();

        /// <summary>
        /// Builds the in-memory backup of an adapter's settings from before secure DNS. When the
        /// adapter already points at the secure server, its live list reflects the secure setting
        /// rather than the earlier one, so the servers and DHCP flag come from the registry cache.
        /// Without a cache entry, or for an adapter not yet secure, the servers are read live and
        /// the DHCP flag comes from the registry. For a DHCP backup CacheDhcpServers may then swap
        /// in the DHCP-provided servers.
        /// </summary>
        private AdapterDnsBackup CreateBackup(NetworkInterface adapter)
        {
            InterfaceBackup backup = null;

            if (NetworkInterfaceHelper.HasSecureDnsEnabled(adapter))
            {
                backup = regStorage.CachedValue(adapter.Id);
                Logger.InfoFormat(
                    "DnsAddress backup cache entry found for SecureDns enabled {0} {1}",
                    adapter.Id, backup);
            }

            // Example: a cache entry with UseDhcp false and servers S1, S2 gives S1, S2 and
            // UseDhcp false; no entry gives DnsServerList(adapter) and HasDnsViaDhcp(adapter.Id).
            var nameServers = backup == null ? NetworkInterfaceHelper.DnsServerList(adapter) : backup.NameServers;
            var useDhcp = backup == null
                ? regStorage.HasDnsViaDhcp(adapter.Id)
                : backup.UseDhcp;
            
            var adapterBackup = new AdapterDnsBackup
                           {
                               UseDhcp
                                   = useDhcp,
                               Adapter
                                   = adapter
                            };
            adapterBackup.NameServers = nameServers;
            
            // Must run after NameServers is set: for a DHCP backup it overwrites them with
            // registry DHCP servers, or keeps them when the registry has none.
            CacheDhcpServers(adapterBackup);
            return adapterBackup;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="registryStorage">optional object for storing extra info - for testing</param>
        /// <param name="blackBoard">optional blackboard reference - for testing</param>
        public SecDNSWorker2(NetworkSettingsRegistryStorage registryStorage = null,
            IBlackBoard blackBoard = null)
        {
            // Collections and the lock object are created before any registration because the
            // registered callbacks use them.
            dnsBackups = new List<AdapterDnsBackup>();
            syncObject = new object();
            handlersList = new List<Action>();
            subscribedNetworkInterfaces = new List<NetworkInterface>();
            // Default failure tolerance for CheckServerState until the SecDnsDownCountMax policy
            // reports a value through RegisterConfigChanges.
            DownCount = 5;
            
            // Null arguments fall back to the shared blackboard instance and to a registry storage
            // built with null; the optional parameters let tests pass their own.
            _blackBoard = blackBoard ?? BlackBoard.Instance;
            Policy = new PolicyWrapper(_blackBoard);
            _stateManager = new StateManager(false);
            regStorage = registryStorage ?? 
                new
                    NetworkSettingsRegistryStorage
                    (null);
            // Registration order is the override monitor, the feature policy feed, the down-count
            // policy, the availability state, the running mirror, then OffOn and OnOff. Every
            // subscription adds an unsubscribe action to handlersList, which Stop runs.
            MonitorPrioritySettings();
            // The same two keys serve as state names: the policy handler updates them by their
            // string form and the state conditions read them through AsCondition.
            var availKey = new StringKey("SecDNSAvailability");
            var statekey = new StringKey("SecDNSEnabled");
            RegisterForPolicyChanges(CommonAlvelioData.BlackBoard.PolicyKeys.SecDNSFeature,
                availKey, statekey);
            RegisterConfigChanges();
            RegisterForAvailability(availKey);
            // SecDNSRunning is mirrored into the state manager under its own string name so OffOn
            // can use the negated condition on it.
            RegisterForRunning(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning,
                CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning.ToString());
            OffOn(availKey, statekey);
            OnOff(statekey, availKey);
        }

        /// <summary>
        /// Equivalent to subscribing to a bool event and updating a bool valued state dependency
        /// </summary>
        private void RegisterForRunning(StringKey key, string statekey)
        {
            // Forwards each new bool value of the blackboard key into the state manager; the
            // change type and old value are not used.
            BlackboardSubscriptionChanged<bool> runningChanged =
                (changeType, old, newValue) =>
                    _stateManager.UpdateValue(statekey, newValue);
            _blackBoard.Subscribe(key, runningChanged);
            // The unsubscribe closure captures this exact delegate instance, so Stop removes the
            // same handler that was subscribed.
            handlersList.Add(() => _blackBoard.Unsubscribe(runningChanged));
        }

        /// <summary> Starts the monitoring when the feature becomes available, stops and cleans up otherwise </summary>
        private void RegisterForAvailability(BBKey availKey)
        {
            // State with a single condition, the availability key. True starts the timers and
            // network events; false stops them and then reverts every bound interface whose live
            // settings still point at the secure server, through CleanupWork.
            _stateManager.AddState(new
                                       List
                                           <BBKeyCondition>
                                       {
                                           BlackBoardExtensions.AsCondition(availKey)
                                       }
                                   , (old, newValue) =>
                                         {
                                             if (newValue)
                                             {
                                                 Logger.DebugFormat("SecDNS available - starting monitoring");
                                                 StartMonitoring();
                                                 return;
                                             }

                                             Logger.DebugFormat("SecDNS not available - stopping monitoring");
                                             StopMonitoring();
                                             CleanupWork();
                                         });
        }

        /// <summary>
        /// Registers a state that is true when the feature is available and enabled while
        /// SecDNSRunning is false. Becoming true outside an enable change raises
        /// SecDNSProblemsEvent with a new Guid string, so each raise is a distinct value. When
        /// iSetFlag is set, which OnOff does before applying an enable change, only a debug line is
        /// written. The flag is cleared at the end of every call.
        /// </summary>
        private void OffOn(StringKey availKey, StringKey statekey)
        {
            _stateManager.AddState(new
                                       List
                                           <BBKeyCondition>
                                       {
                                           BlackBoardExtensions.AsCondition(availKey), 
                                           BlackBoardExtensions.AsCondition(statekey),
                                           BlackBoardExtensions.Explicit(
                                               BlackBoardExtensions.Not(
                                                   CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning))
                                       }
                                   , (old, newValue) => {
                                         if (newValue && !iSetFlag)
                                         {
                                             Logger.DebugFormat
                                                 (
                                                     "Secure DNS ISSUE Detected - SecureDNS is turned on - Config. Version changed, or policy state changed- Raising Problem event"
                                                 );
                                             _blackBoard.SetValue(
                                                 CommonAlvelioData.BlackBoard
                                                     .EventKeys.
                                                     SecDNSProblemsEvent
                                                 , Guid.NewGuid()
                                                     .ToString());
                                         }
                                         else if (iSetFlag && newValue)
                                         {
                                             Logger.DebugFormat(
                                                 "Secure DNS ISSUE Detected - SecureDNS is no longer required. ");
                                         }
                                         else if (!newValue && old.HasValue)
                                         {
                                             // old.HasValue keeps this line from being written
                                             // when no previous value exists.
                                             Logger.DebugFormat(
                                                 "Secure DNS SUCCESS! - SecureDNS is turned off");
                                         }

                                         iSetFlag = false;
                                     });
        }

        /// <summary>
        /// Registers the state available and enabled and maps it onto IsEnabled. iSetFlag is set
        /// first so OffOn does not report the resulting change as a problem. Turning off also
        /// restores the registry DNS of every secure interface through CleanupSettingsWork after
        /// DisableSecureDns reverted the controlled adapter. rogueAppRunning is cleared in both
        /// directions, so a server marked down starts fresh after each change of this state.
        /// </summary>
        private void OnOff(StringKey statekey, StringKey availKey)
        {
            _stateManager.AddState(new
                                       List
                                           <BBKeyCondition>
                                       {
                                           BlackBoardExtensions.AsCondition(statekey),
                                           BlackBoardExtensions.AsCondition(availKey)
                                       }
                                   , (old, newValue) => {
                                         iSetFlag = true;
                                         if (newValue)
                                         {
                                             if (old.HasValue)
                                                 Logger.DebugFormat(
                                                     "SecDNS turned on by policy");
                                             EnableSecureDns();
                                         }
                                         else
                                         {
                                             if (old.HasValue)
                                                 Logger.DebugFormat(
                                                     "SecDNS turned off by policy");
                                             DisableSecureDns();
                                             CleanupSettingsWork();
                                         }

                                         rogueAppRunning = false;
                                     });
        }

        /// <summary>
        /// Watches SecDNSInterfaceOverridden. RevertBackControlledAdapter sets iChangeFlag before
        /// writing true to that key, and only with that flag, secure DNS enabled and no enable
        /// change in progress (iSetFlag false) is SecDNSRunningButOverridden raised. The finally
        /// clears iChangeFlag after every notification, including the false values SetSecureDns
        /// writes, so a later report needs a new RevertBackControlledAdapter call.
        /// </summary>
        private void MonitorPrioritySettings()
        {
            var networkInterfaceOverride = new BlackboardSubscriptionChanged<bool>
                                               (
                                               (changeType, oldValue, newValue) => {
                                                   try {
                                                       if (
                                                           newValue &&
                                                           isEnabled &&
                                                           iChangeFlag &&
                                                           !iSetFlag
                                                       )
                                                       {
                                                           _blackBoard.SetValue(
                                                               CommonAlvelioData
                                                                   .BlackBoard.EventKeys
                                                                   .
                                                                   SecDNSRunningButOverridden
                                                               , true);
                                                       }
                                                   } finally {
                                                       iChangeFlag = false;
                                                   }
                                               });
            _blackBoard.Subscribe(CommonAlvelioData.BlackBoard.EventKeys.
                                          SecDNSInterfaceOverridden,
                                  networkInterfaceOverride);
            handlersList.Add(() => { _blackBoard.Unsubscribe(networkInterfaceOverride); });
        }

        /// <summary>
        /// Subscribes to the boolean SecDNS feature policy. Each change pushes two values into the
        /// state manager: the policy value under the enabled key and the license availability under
        /// the availability key, which together drive the availability, OffOn and OnOff states.
        /// </summary>
        private void RegisterForPolicyChanges(StringKey availabilityFeature,
                          StringKey
                              availKey,
                          StringKey
                              enabledKey)
        {
            var policySetting = Policy.Get<bool>(availabilityFeature);

            var policyChangedEventHandler = new
                                                PolicyChangedEventHandler<bool>
                                                ((old, val) => {
                                                     _stateManager.UpdateValue(
                                                         enabledKey.ToString(),
                                                         val.PolicySetting.GetValue());
                                                     _stateManager.UpdateValue(
                                                         availKey.ToString(),
                                                         val.PolicySetting
                                                             .LicenseFeatureAvailable);
                                                 });
            policySetting.Subscribe(policyChangedEventHandler);
            handlersList.Add(() => policySetting.Unsubscribe(policyChangedEventHandler));
        }

        /// <summary>
        /// Keeps DownCount in line with the SecDnsDownCountMax policy; CheckServerState reads it on
        /// every probe, so a new value applies from the next connection check.
        /// </summary>
        private void RegisterConfigChanges()
        {
            var maxCountpw = Policy.Get<int>(
                CommonAlvelioData.BlackBoard.PolicyKeys
                    .SecDnsDownCountMax);

            var changedEventHandler =
                new PolicyChangedEventHandler<int>((sender, e) => DownCount = e.PolicySetting.GetValue());
            maxCountpw.Subscribe(changedEventHandler);
            handlersList.Add(() => maxCountpw.Unsubscribe(changedEventHandler));
        }

        /// <summary> The event handler to be called when the network address changes </summary>
        /// <remarks>Equivalent to OnNetworkAvailabilityChanged, but for different event type </remarks>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            var possibleDebugAction = default(Action);
            var stopWatch = Stopwatch.StartNew();

            try
            {
                Logger.DebugFormat("NetworkAddressChanged detected on one of the interfaces: {0}",
                                   e);
                // setFlag true makes a busy lock push the DNS check timer back instead of waiting;
                // the sender is passed on as the check's state.
                var setFlag = true;
                CheckDNS(sender, setFlag);
            }
            finally
            {
                stopWatch.Stop();
                // Runs in finally so the elapsed time is reported under the timing debug key even
                // when CheckDNS throws; the closure reads the stopwatch after it was stopped.
                DebugFlags.DebugFlagsCtrl
                          .AssumeSet(CommonAlvelioData
                                         .Registry
                                         .TimingDebugKey, possibleDebugAction =
                                                          (() => Logger.DebugFormat
                                                             (
                                                                 "CheckDNS completed in {0}",
                                                                 stopWatch.Elapsed)));
            }
        }

        /// <summary> The event handler to be called when availability of the network changed </summary>
        private void OnNetworkAvailabilityChanged(
            object sender, NetworkAvailabilityEventArgs e)
        {
            var possibleDebugAction = default(Action);
            var stopWatch = Stopwatch.StartNew();

            try
            {
                Logger.DebugFormat("NetworkAvailabilityChanged IsAvailable: {0}",
                                   e.IsAvailable);
                // Availability changes, up or down, trigger the same full DNS check as address
                // changes; e.IsAvailable is only logged.
                var setFlag = true;
                CheckDNS(sender, setFlag);
            }
            finally
            {
                stopWatch.Stop();
                DebugFlags.DebugFlagsCtrl
                          .AssumeSet(CommonAlvelioData
                                         .Registry
                                         .TimingDebugKey, possibleDebugAction =
                                                          (() => Logger.DebugFormat
                                                             (
                                                                 "CheckDNS completed in {0}",
                                                                 stopWatch.Elapsed)));
            }
        }

        /// <summary> Reverts all network interfaces which have secure dns set </summary>
        private void CleanupWork()
        {
            try
            {
                // Uses the live interface check rather than the registry flag, so only interfaces
                // currently pointing at the secure server are reverted. The cache is flushed once
                // afterwards if any interface was reset, and exceptions are logged as warnings so
                // the availability callback carries on.
                var hasResetCache = false;

                foreach (var currentInterface in
                    BindOrderedInterfaces().Where(NetworkInterfaceHelper.HasSecureDnsEnabled))
                {
                    var setFlag = false;
                    var setting = false;
                    // Arguments in order: SecDNSRunning left unchanged, no flush per interface,
                    // reset to automatic even without a backup.
                    SetDnsSetting(currentInterface, setFlag, setting, true);
                    hasResetCache = true;
                }

                if (hasResetCache)
                {
                    DnsCacheHelper.FlushMyCache(false, default(TimeSpan));
                }
            }
            catch (Exception e)
            {
                Logger.Warn("CleanupWork", e);
            }
        }
        
        #endregion

        #region Required Properties
        /// <summary>
        /// Gets/Sets whether or not the secure dns is enabled
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                // Setting true while already true does nothing, so repeated enable notifications
                // don't touch the adapter again; setting false always runs ConfigureEnabledChange,
                // so a repeated disable runs the revert path again.
                if (isEnabled && value)
                    return;
                isEnabled = value;
                ConfigureEnabledChange(isEnabled);
            }
        }
        #endregion

        /// <summary>
        /// Applies the enabled value to the controlled adapter only; with none the change is just
        /// logged, and UpdateControlledAdapter applies secure DNS later when it takes an adapter
        /// while IsEnabled is true. CheckServerState also calls this to release or retake the
        /// adapter without changing isEnabled. The adapter is looked up by Id first, so a removed
        /// adapter is logged and nothing is written.
        /// </summary>
        private void ConfigureEnabledChange(bool newenabledvalue)
        {
            if (controlledAdapter != null)
            {
                var oInUse = InterfaceById(controlledAdapter);
                if (oInUse != null)
                {
                    if (newenabledvalue)
                    {
                        // Enabling sets the secure server with a cache flush; disabling reverts
                        // with setFlag true, so SecDNSRunning becomes false, and also flushes.
                        SetSecureDns(oInUse, true);
                    }
                    else
                    {
                        SetDnsSetting(oInUse, true, true, true);
                    }
                    // Refreshes the NetworkInterface snapshot after the write; it becomes null if
                    // the adapter disappeared in between.
                    controlledAdapter = InterfaceById(controlledAdapter);
                    return;
                }

                Logger.WarnFormat("Network interface {0} {1} is enabled {2} but doesn't exist ",
                                  controlledAdapter.Name,
                                  controlledAdapter.Id, newenabledvalue);
                return;
            }
            Logger.InfoFormat("Controlled Adapter not specified - ignoring enabled change");
        }

        #region Other Methods

        /// <summary>
        /// performs cleanup work as well as disables changing of networkadapter dns settings
        /// </summary>
        public void Stop()
        {
            // Handlers are unsubscribed first so policy and blackboard notifications no longer
            // reach this worker during teardown. Each call is wrapped on its own, so one failing
            // unsubscribe doesn't skip the rest.
            foreach (var action in handlersList)
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception e)
                {
                    Logger.Info("!!Stop", e);
                }
            }

            try
            {
                // StopMonitoring waits at most two seconds for the lock; then registry settings of
                // secure interfaces are restored and the cache flushed with a one-second value,
                // and TimeIt logs the total duration.
                DebugFlags.DebugFlagsCtrl.TimeIt(
                    () =>
                    {
                        StopMonitoring(TimeSpan.FromSeconds(2));
                        CleanupSettingsWork();
                        DnsCacheHelper.FlushMyCache(true, TimeSpan.FromSeconds(1));
                    },
                    s =>
                    Logger.DebugFormat("Stop completed in {0}", s.Elapsed));
            }
            catch (Exception e)
            {
                Logger.Debug("!!Stop", e);
            }

            // Disposes any timer StopMonitoring did not reach; after a normal stop both are
            // already null.
            if (checkDnsTimer != null)
            {
                checkDnsTimer.Dispose();
                checkDnsTimer = null;
            }

            if (connectionCheckTimer != null)
            {
                connectionCheckTimer.Dispose();
                connectionCheckTimer = null;
            }
        }

        /// <summary>
        /// cleans up secure dns settings application has added.
        /// </summary>
        private void CleanupSettingsWork()
        {
            // Restores settings through the registry storage alone: interfaces the registry marks
            // as secure get DHCP back or their cached static servers. Unlike SetDnsSetting there
            // is no WMI call, no change to the in-memory backups, no cache flush and no blackboard
            // write. Interfaces without a cache entry are left unchanged and only logged.
            foreach (var value in
                BindOrderedInterfaces().Where(ni => regStorage.HasSecureDnsEnabled(ni.Id)))
            {
                var backup = regStorage.CachedValue(value.Id);

                if (backup != null)
                {
                    if (backup.UseDhcp)
                    {
                        regStorage.SetDnsToDhcp(value.Id);
                    }
                    else
                        regStorage.SetDnsServer(value.Id, backup.NameServers, true);
                }
                else
                {
                    Logger.DebugFormat("No DNS backup to restore for {0} ({1})", value.Name, value.Id);
                }
            }
        }

        /// <summary>
        /// Starts the timers and the network change monitoring
        /// </summary>
        private void StartMonitoring()
        {
            // A running monitor is stopped first, which also drops the controlled adapter, backups
            // and effective DNS, so a restart picks the adapter anew. Monitor is reentrant, so
            // StopMonitoring's TryEnter succeeds inside this lock. New timers start unscheduled
            // and are scheduled only after the lock is released.
            lock (syncObject)
            {
                if (checkDnsTimer != null)
                {
                    Logger.DebugFormat("Monitoring already started - restarting");
                    StopMonitoring();
                }

                checkDnsTimer = new Timer(OnCheckDnsTimer);
                connectionCheckTimer = new Timer(CheckConnection);
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            }

            // The DNS check fires almost at once and the connection check 100 ms later, each then
            // repeating at its configured interval.
            checkDnsTimer.Change(TimeSpan.FromMilliseconds(1), CommonAlvelioData.SecDNS.ConfigCheckInterval);
            connectionCheckTimer.Change(TimeSpan.FromMilliseconds(100), CommonAlvelioData.SecDNS.ConnectionCheckInterval);
        }

        /// <summary>
        /// Timer callback checking that the secure dns server still responds and the controlled adapter still uses it
        /// </summary>
        private void CheckConnection(object state)
        {
            // Timer callback on a pool thread. Inside the lock it drops the adapter if it is not
            // up, probes the server, retakes the adapter if the registry says secure DNS is gone,
            // looks it up again by Id, drops it again if not up, and records its effective DNS.
            var stopWatch = Stopwatch.StartNew();

            try
            {
                try
                {
                    // TryEnter doesn't wait; a busy lock moves this timer to the recheck interval
                    // instead.
                    if (Monitor.TryEnter(syncObject))
                    {
                        try
                        {
                            if (controlledAdapter == null)
                            {
                                return;
                            }

                            // A down adapter is released from control without reverting its DNS;
                            // the next DNS check takes the top bound interface again.
                            if (controlledAdapter != null && controlledAdapter.OperationalStatus != OperationalStatus.Up)
                            {
                                controlledAdapter = null;
                            }

                            // CheckServerState returns true when the server did not answer; then
                            // the next probe is brought forward to the recheck interval while the
                            // regular period stays.
                            if (IsEnabled && controlledAdapter != null && CheckServerState(true))
                            {
                                if (connectionCheckTimer != null)
                                {
                                    connectionCheckTimer.Change(CommonAlvelioData.SecDNS.ConnectionRecheckInterval,
                                                                CommonAlvelioData.SecDNS.ConnectionCheckInterval);
                                }
                                else
                                {
                                    Logger.WarnFormat("Connection check timer not available - no recheck scheduled");
                                }
                            }

                            // The registry flag, not the live adapter state, decides here whether
                            // the adapter was overridden; while rogueAppRunning is set nothing is
                            // retaken.
                            if (isEnabled && controlledAdapter != null && !rogueAppRunning &&
                                !regStorage.HasSecureDnsEnabled(controlledAdapter.Id))
                            {
                                RevertBackControlledAdapter(controlledAdapter);
                            }

                            // Looked up again after any retake so the following status check and
                            // effective DNS read use current interface data.
                            controlledAdapter = InterfaceById(controlledAdapter);

                            if (controlledAdapter != null && controlledAdapter.OperationalStatus != OperationalStatus.Up)
                            {
                                controlledAdapter = null;
                            }

                            if (controlledAdapter != null)
                            {
                                UpdateEffectiveDns(controlledAdapter);
                            }
                        }
                        finally
                        {
                            Monitor.Exit(syncObject);
                        }
                    }
                    else
                    {
                        Logger.DebugFormat("Couldn't get locks on _syncObject - rechecking connection later... ");
                        connectionCheckTimer.Change(CommonAlvelioData.SecDNS.ConnectionRecheckInterval,
                                                    CommonAlvelioData.SecDNS.ConnectionCheckInterval);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("CheckConnection", e);
                }
            }
            finally
            {
                stopWatch.Stop();
                DebugFlags.DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey,
                                                    () => Logger.DebugFormat("CheckConnection completed in {0}",
                                                                             stopWatch.Elapsed));
            }
        }

        /// <summary>
        /// Stops the timers and the network change monitoring and resets the state
        /// </summary>
        private void StopMonitoring(TimeSpan? timeout = null)
        {
            // Timers are disposed and events unsubscribed before the lock is taken, so a check
            // holding the lock can finish while no further ticks are scheduled. A timeout bounds
            // the wait for the lock; if it isn't obtained the adapter, backups, effective DNS and
            // rogueAppRunning keep their values.
            var lockTimeout = timeout.HasValue ? timeout.Value : new TimeSpan(-1);

            // The network event handlers are tied to the DNS timer: they are removed only when
            // that timer existed, matching StartMonitoring, which adds them together.
            if (checkDnsTimer != null)
            {
                checkDnsTimer.Dispose();
                checkDnsTimer = null;
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            }

            if (connectionCheckTimer != null)
            {
                connectionCheckTimer.Dispose();
                connectionCheckTimer = null;
            }

            if (!Monitor.TryEnter(syncObject, lockTimeout))
            {
                return;
            }

            try
            {
                controlledAdapter = null;
                if (dnsBackups != null)
                {
                    dnsBackups.Clear();
                }
                lastEffectiveDns = null;
                rogueAppRunning = false;
            }
            finally
            {
                Monitor.Exit(syncObject);
            }
        }

        /// <summary>
        /// Orders the network interfaces by the binding order, interfaces not in the binding order last
        /// </summary>
        public IEnumerable<NetworkInterface> ByBindingOrder(IEnumerable<NetworkInterface> networkInterfaces)
        {
            // Builds the list in three passes: interfaces whose lowercase Id appears in the
            // registry binding order, in that order; on XP, PPP interfaces still unsorted moved to
            // the front; then the rest in input order. subscribedNetworkInterfaces holds
            // interfaces already reported as outside the binding order so each is logged once, and
            // one that appears in the binding order is removed from it. ToDictionary throws when
            // two Ids differ only in case.
            var sorted = new List<NetworkInterface>();
            var bindingOrder = regStorage.NetworkInterfaceIdBindingOrder();
            var grossNetworkInterfaces = networkInterfaces.ToList();
            var notYetSorted = grossNetworkInterfaces.ToDictionary(ni => ni.Id.ToLower());

            // Example: interfaces A, B, C with binding order c, a give C, A, then B appended and
            // logged. Binding order ids are matched as given against the lowercase keys.
            foreach (var id in bindingOrder)
            {
                if (notYetSorted.ContainsKey(id))
                {
                    sorted.Add(notYetSorted[id]);
                    notYetSorted.Remove(id);
                    var sortedId = id;
                    subscribedNetworkInterfaces.RemoveAll(ni => ni.Id.ToLower().Equals(sortedId));
                }
            }

            // OSInfo.Base is lowercased and split on spaces; only a whole word equal to xp
            // triggers the PPP move.
            var osWords = OSInfo.Base.Trim().ToLower().Split(new[] { ' ' });

            if (osWords.Any(word => word.Equals("xp")))
            {
                MovePppInterfacesFirst(sorted, notYetSorted, grossNetworkInterfaces);
            }

            foreach (var networkInterface in notYetSorted)
            {
                var key = networkInterface.Key;

                if (!subscribedNetworkInterfaces.Any(ni => ni.Id.ToLower().Equals(key)))
                {
                    subscribedNetworkInterfaces.Add(networkInterface.Value);
                    Logger.ErrorFormat("Network interface {0} ({1}) is not in the binding order - {2}",
                                       networkInterface.Value.Name,
                                       networkInterface.Key,
                                       networkInterface.Value.Description);
                }

                sorted.Add(networkInterface.Value);
            }

            return sorted;
        }

        /// <summary>
        /// Moves PPP interfaces not yet sorted to the top of the list
        /// </summary>
        private void MovePppInterfacesFirst(IList<NetworkInterface> networkInterfacesSorted,
                                            IDictionary<string, NetworkInterface> interfacesNotYetSorted,
                                            IEnumerable<NetworkInterface> grossNetworkInterfaces)
        {
            // Each match is inserted at index 0, so several PPP interfaces end up in reverse input
            // order: P1, P2 outside the binding order with sorted C, A give P2, P1, C, A. The
            // Contains test skips PPP interfaces already placed from the binding order.
            foreach (var networkInterface in grossNetworkInterfaces.Where(
                ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ppp &&
                      !networkInterfacesSorted.Contains(ni)))
            {
                var nid = networkInterface.Id.ToLower();

                if (interfacesNotYetSorted.ContainsKey(nid))
                {
                    Logger.DebugFormat("Moving PPP interface {0} ({1}) to the top of the binding order",
                                       networkInterface.Name, networkInterface.Id);
                    networkInterfacesSorted.Insert(0, interfacesNotYetSorted[nid]);
                    interfacesNotYetSorted.Remove(nid);
                    subscribedNetworkInterfaces.RemoveAll(ni => ni.Id.ToLower().Equals(nid));
                }
            }
        }

        /// <summary>
        /// Timer interval which states the DNS settings should be checked again
        /// </summary>
        private void OnCheckDnsTimer(object state)
        {
            // setFlag true makes a busy lock push this timer back by two seconds.
            CheckDNS(state, true);
        }

        /// <summary>
        /// backend CheckDNS
        /// </summary>
        private void CheckDNS(object state, bool setFlag = false)
        {
            // Shared by the timer and the network events. TryEnter doesn't wait, so a check
            // overlapping one in progress is skipped; exceptions from ProcessChanges are logged
            // and the lock is still released. When skipped with setFlag true, the DNS timer is
            // moved to two seconds with the configured period kept.
            DebugFlags.DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey,
                                                () => Logger.DebugFormat("Checking DNS settings"));
            var stopWatch = Stopwatch.StartNew();

            if (Monitor.TryEnter(syncObject))
            {
                try
                {
                    ProcessChanges(state);
                }
                catch (Exception e)
                {
                    Logger.Error("CheckDNSInternal", e);
                }
                finally
                {
                    Monitor.Exit(syncObject);
                }
            }
            else
            {
                Logger.InfoFormat("Couldn't get locks on _syncObject - restarting timer... ");

                if (setFlag)
                {
                    Logger.DebugFormat("Work is already being done... ");
                    // Monitoring that is being stopped has no timer left to move.
                    var timer = checkDnsTimer;
                    if (timer != null)
                        timer.Change(TimeSpan.FromSeconds(2), CommonAlvelioData.SecDNS.ConfigCheckInterval);
                }
            }

            stopWatch.Stop();
            DebugFlags.DebugFlagsCtrl.AssumeSet(CommonAlvelioData.
                                                          Registry.
                                                          TimingDebugKey,
                                        () => Logger.DebugFormat(
                                            "CheckDNS completed in {0}", stopWatch.Elapsed));
        }

        /// <summary>
        /// Applies the changes of the binding order to the controlled adapter
        /// </summary>
        private void ProcessChanges(object state)
        {
            // Order matters: the controlled adapter is chosen from a fresh binding order first,
            // then every other bound interface still on the secure server is reverted, then the
            // server is probed with a five-second timeout while enabled, and finally the adapter
            // is looked up again and its effective DNS recorded.
            var bindOrdered = BindOrderedInterfaces();
            UpdateControlledAdapter(bindOrdered);
            EnforceBoundPreference(bindOrdered);
            if (IsEnabled && controlledAdapter != null)
            {
                DnsSettingHelper.VerifyRunningServer(true, 5, null);
            }
            if (controlledAdapter != null)
            {
                controlledAdapter = InterfaceById(controlledAdapter);
                UpdateEffectiveDns(controlledAdapter);
            }
        }

        /// <summary>
        /// Keeps secure DNS on the controlled adapter only: any other bound interface whose live
        /// settings point at the secure server is reverted without touching SecDNSRunning or
        /// flushing the cache. Ids are compared by lowercasing, and each candidate is looked up
        /// again before the revert so a vanished interface is skipped. Does nothing without a
        /// controlled adapter or bound interfaces.
        /// </summary>
        private void EnforceBoundPreference(
            List<NetworkInterface> bindOrdered)
        {
            if (bindOrdered.Any() &&
                controlledAdapter != null)
            {
                foreach (var otherAdapter in bindOrdered.Where(
                    ni => !ni.Id.
                                       ToLower()
                                       .Equals(
                                           controlledAdapter.Id.
                                               ToLower()) &&
                                   NetworkInterfaceHelper.HasSecureDnsEnabled(ni)))
                {
                    var currentAdapter = InterfaceById(otherAdapter);

                    if (currentAdapter != null
                        && NetworkInterfaceHelper.HasSecureDnsEnabled(currentAdapter))
                    {
                        Logger.
                            InfoFormat(
                                "Releasing client DNS - {0}  ({1}) which is not the controlled interface",
                                otherAdapter.Name,
                                otherAdapter.Id);
                        var setFlag = false;
                        var setting = false;
                        SetDnsSetting(otherAdapter, setFlag, setting, true);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the controlled adapter from the binding-ordered list and applies secure DNS to
        /// it; returns false only when none of four cases applies. In order: no adapter yet, take
        /// the first; list empty, revert and release; top interface changed, revert the old one,
        /// secure the new one and switch; same adapter whose live DNS is no longer secure, retake
        /// it. Ids are compared exactly here, unlike the lowercased comparisons elsewhere.
        /// </summary>
        private bool UpdateControlledAdapter(
            List<NetworkInterface> bindOrdered)
        {
            if (controlledAdapter == null &&
                bindOrdered.Any())
            {
                var nextHighestOrder =
                    bindOrdered.First();
                Logger.DebugFormat(
                     "Taking control of {0} ({1})",
                     nextHighestOrder.Name,
                     nextHighestOrder.Id);
                controlledAdapter =
                    nextHighestOrder;

                // Recording the effective DNS before any write makes lastEffectiveDns reflect the
                // adapter's own servers; it is also the gate for the enable step below.
                UpdateEffectiveDns(nextHighestOrder);

                // An adapter already on the secure server at takeover gets its backup from the
                // registry cache via CreateBackup, once per adapter Id.
                if (NetworkInterfaceHelper.HasSecureDnsEnabled(controlledAdapter))
                {
                    if (!dnsBackups.Any(b => b.Adapter.Id.Equals(
                            controlledAdapter.Id)))
                    {
                        Logger.DebugFormat("First Backup creation for {0} {1}  ",
                            controlledAdapter.Id, controlledAdapter.Name);
                        dnsBackups.Add(
                            CreateBackup(this
                                .controlledAdapter));
                    }
                }

                // Secure DNS is applied only when the server answers within five seconds and
                // rogueAppRunning is clear; otherwise the adapter is controlled but left
                // unchanged, and later checks may retake it.
                if (IsEnabled &&
                    lastEffectiveDns != null)
                {
                    var timeoutSeconds = 5;

                    if (!rogueAppRunning &&
                        DnsSettingHelper.VerifyRunningServer(
                              true,
                              timeoutSeconds, null))
                    {
                        SetSecureDns(
                            controlledAdapter, true);
                    }
                    else
                    {
                        Logger.DebugFormat("NOT Taking over client DNS - {0} - {1} - {2}", controlledAdapter.Name, controlledAdapter.Id, rogueAppRunning);
                    }
                }
            }
            else if (controlledAdapter != null &&
                     !bindOrdered.Any())
            {
                // With no bound interfaces left the adapter's DNS is reverted while enabled, and
                // control is dropped in any case.
                Logger.DebugFormat("Release {0} ({1}) - None in list",
                                   controlledAdapter.Name,
                                   controlledAdapter.Id);

                if (isEnabled &&
                    lastEffectiveDns != null)
                {
                    Logger.DebugFormat("Returning DNS to defaults - {0}",
                                       controlledAdapter.Name);
                    var setFlag = false;
                    var setting = false;
                    SetDnsSetting(
                        controlledAdapter,
                        setFlag,
                        setting,
                        true);
                }

                controlledAdapter = null;
            }
            else if (controlledAdapter != null
                     && bindOrdered.Any()

                     && !bindOrdered.First()
                            .Id.Equals(
                                controlledAdapter
                                    .Id))
            {
                // Example: controlling Wi-Fi when Ethernet moves to the top: Ethernet's effective
                // DNS is recorded, Wi-Fi is reverted, Ethernet gets the secure server if the probe
                // passes, and Ethernet becomes controlled even when the probe fails.
                var topAdap =
                    bindOrdered.First();
                Logger.DebugFormat(
                    "Change control adapter {0} ({1}) based on binding order, enabled {2}",
                    topAdap.Name,
                     topAdap.Id,
                    isEnabled);
                UpdateEffectiveDns(topAdap);

                if (isEnabled &&
                    lastEffectiveDns != null)
                {
                    var setFlag = false;
                    SetDnsSetting(controlledAdapter, setFlag,
                                                     false, true);

                    var timeoutSeconds = 5;

                    if (!rogueAppRunning &&
                        DnsSettingHelper.VerifyRunningServer(
                                  true,
                                  timeoutSeconds, null))
                    {
                        SetSecureDns(
                            topAdap, true);
                    }
                    else
                    {
                        Logger.DebugFormat(
                            "NOT Taking over client DNS - {0} - {1} - {2}",
                            topAdap.Name,
                            topAdap.Id,
                            rogueAppRunning);
                    }
                }

                controlledAdapter = topAdap;
            }
            else if (isEnabled &&
                         controlledAdapter != null &&
                         !rogueAppRunning &&
                         !NetworkInterfaceHelper.HasSecureDnsEnabled(controlledAdapter))
            {
                // Same adapter still on top but its live DNS no longer points at the secure server
                // while enabled and rogueAppRunning is clear: retake it.
                RevertBackControlledAdapter(controlledAdapter);
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up the exact Id among all interfaces, not only those NetworkInterfaceHelper lists.
        /// Returns null when there is no match or when adapter is null.
        /// </summary>
        private NetworkInterface InterfaceById(NetworkInterface adapter)
        {
            if (adapter == null)
            {
                Logger.DebugFormat("No controllered adapter specified - no interface to get");
                return null;
            }
            // find the matching interface, with id
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni => ni.Id.Equals(adapter.Id));
        }

        #region  Work Methods

        /// <summary>
        /// Determines the dns client info in effect on the interface and stores it when it changed
        /// </summary>
        private void UpdateEffectiveDns(NetworkInterface adapter)
        {
            // Computes the DNS the adapter would use without secure DNS: the backed-up servers
            // when a backup exists, with DHCP ones refreshed from the registry first, otherwise
            // its live servers, with duplicates and the secure bind address removed, plus the
            // adapter's DNS suffix. A changed value is stored in lastEffectiveDns and written with
            // SetDnsInfo; an unchanged one only pings the registry storage.
            var oInterface = new
                {
                    networkInterface = adapter
                    ,
                    dnsServers =
                        new
                            List<IPAddress>()
                };

            var suffix = string.Empty;

            var differentSuffixes = new
                List<string>();

            var ipProperties =
                oInterface.networkInterface.GetIPProperties();

            if (string.IsNullOrEmpty(suffix))
            {
                suffix = ipProperties.DnsSuffix;
            }
            else if (suffix != ipProperties.DnsSuffix)
            {
                if (lastEffectiveDns == null || lastEffectiveDns.Suffix != suffix)
                {
                    differentSuffixes.Add(string.Format(
                        "The suffix of <{0}> is different to <{1}>.", suffix,
                        ipProperties.DnsSuffix));
                }
            }

            // The backup is matched by exact Id; a DHCP backup is refreshed on each call so new
            // DHCP-provided servers are picked up.
            var iBackup = dnsBackups.FirstOrDefault(b => b.
                                                                     Adapter.
                                                                     Id ==
                                                     oInterface.networkInterface.
                                                                Id);
            IEnumerable<IPAddress> nameServers;

            if (iBackup != null && iBackup.UseDhcp)
            {
                    CacheDhcpServers(
                        iBackup);
                nameServers = iBackup.NameServers;
            }
            else if (iBackup != null && !iBackup.UseDhcp)
            {
                nameServers = iBackup.NameServers;
            }
            else
            {
                nameServers = NetworkInterfaceHelper.DnsServerList(oInterface.networkInterface);
            }

            // A DHCP backup whose DHCP servers are unknown has no name servers to add.
            foreach (var dnsServer in
                (nameServers ?? Enumerable.Empty<IPAddress>()).Where(
                    s => !oInterface.dnsServers.Contains(
                        s)))
            {
                // The bind address is never recorded as a client server; it is logged and skipped,
                // so an adapter whose only server is the secure one yields an empty server list.
                if (dnsServer.Equals(
                    CommonAlvelioData.SecDNS.BindAddress))
                {
                    Logger.ErrorFormat(
                                 "correcting , unable to backup dns-redirected dns {0}, {1}, defaulting to automatic",
                                 oInterface.networkInterface.Name,
                                 oInterface.networkInterface.Id);
                }
                else
                    oInterface.dnsServers.Add(
                        dnsServer);
            }

            var effectiveDns = new
                DnsClientInfoBase(
                    oInterface.dnsServers, suffix);

            // DnsClientInfoBase equality decides whether anything is written. Example: servers S1,
            // S2 followed by S1, S2 again only pings, while a following S1 alone is stored.
            if (lastEffectiveDns == null ||
                !effectiveDns.Equals(
                    lastEffectiveDns))
            {
                if (differentSuffixes.Any())
                {
                    Logger.
                        WarnFormat(
                               "No changes is required, however: multiple suffixes {0}",
                               string.Join(
                                      "\r\n", differentSuffixes));
                }

                Logger.InfoFormat("Active DnsAddress {0}",
                effectiveDns);
                lastEffectiveDns = effectiveDns;
                regStorage.SetDnsInfo(lastEffectiveDns);
                return;
            }

            regStorage.Ping();
        }

        /// <summary>
        /// For DHCP backups, replaces NameServers with the DHCP name servers the registry knows. If
        /// the registry has none but the backup already holds servers, those are kept and a warning
        /// logged; if both are null NameServers stays null, which UpdateEffectiveDns treats as
        /// empty. Static backups are untouched.
        /// </summary>
        private void CacheDhcpServers(
            AdapterDnsBackup
                backup)
        {
            if (backup.UseDhcp)
            {
                var dhcpServers =
                    regStorage.DhcpNameservers(backup.Adapter.Id);

                if (backup.NameServers != null && dhcpServers == null)
                {
                    Logger.
                        WarnFormat(
                               "No DHCP server info for Network Adapter  {0}  ({1}) - likely to have invalid DNS entries",
                               backup.Adapter.
                                               Name,
                               backup.Adapter.
                                               Id);
                    return;
                }

                backup.NameServers = dhcpServers;
            }
        }

        /// <summary>
        /// Retakes the controlled adapter whose dns was overridden
        /// </summary>
        private void RevertBackControlledAdapter(NetworkInterface adapter)
        {
            // iChangeFlag is set before the blackboard write so the SecDNSInterfaceOverridden
            // handler from MonitorPrioritySettings can raise SecDNSRunningButOverridden. Secure
            // DNS is reapplied only if the server answers within five seconds and rogueAppRunning
            // is clear; on success the snapshot is refreshed and iSetFlag cleared, and
            // SetSecureDns writes SecDNSInterfaceOverridden back to false.
            iChangeFlag = true;
            _blackBoard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSInterfaceOverridden, true);
            Logger.InfoFormat("DNS of {0} ({1}) was overridden - retaking control",
                              controlledAdapter.Name, controlledAdapter.Id);
            // Diagnostic only, under the client DNS resolve debug flag: logs the live secure state
            // and DNS addresses of the adapter, or that it no longer exists.
            DebugFlags.DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.ClientDnsResolveDebugFlag, () =>
                {
                    var current = InterfaceById(adapter);

                    if (current != null)
                    {
                        Logger.DebugFormat("Secure DNS enabled {0}, DNS addresses {1}",
                                           NetworkInterfaceHelper.HasSecureDnsEnabled(current),
                                           Belrabex.Utilities.Extensions.ToString(current.GetIPProperties().DnsAddresses, ", "));
                        return;
                    }

                    Logger.WarnFormat("Network interface {0} ({1}) no longer exists", adapter.Name, adapter.Id);
                });
            Logger.DebugFormat("");

            if (!rogueAppRunning && DnsSettingHelper.VerifyRunningServer(true, 5, null))
            {
                SetSecureDns(controlledAdapter, true);
                controlledAdapter = InterfaceById(controlledAdapter);
                iSetFlag = false;
            }
        }

        /// <summary>
        /// Returns all network interfaces in the order they are used when sending outbound traffic
        /// </summary>
        private List<NetworkInterface>
            BindOrderedInterfaces()
        {
            // Turned into a List so callers can run Any, First and Where on the same snapshot.
            var networkInterfaces = NetworkInterfaceHelper.NetworkInterfaces();

            return ByBindingOrder(networkInterfaces)
                .ToList();
        }

        /// <summary>
        /// Points the network interface to the secure dns server, backing up its settings
        /// </summary>
        /// <param name="networkInterface">Network Interface Card to set the secure dns on</param>
        /// <param name="flushCache">should the system dns cache be flushed?</param>
        private void SetSecureDns(NetworkInterface networkInterface, bool flushCache = true)
        {
            // Monitor.Enter waits and is reentrant, so it works from the check paths that already
            // hold syncObject and, from IsEnabled changes outside them, may block until a running
            // check finishes.
            Monitor.Enter(syncObject);

            try
            {
                Logger.DebugFormat("Setting secure DNS on {0} {1}, flush {2}",
                                   networkInterface,
                                   networkInterface != null ? networkInterface.Name : null,
                                   flushCache);
                networkInterface = InterfaceById(networkInterface);

                if (networkInterface == null)
                {
                    Logger.WarnFormat("Network interface to set secure DNS on no longer exists");
                    return;
                }

                // Only an adapter not yet on the secure server is backed up and switched: the
                // registry cache and the in-memory backup are refreshed from its current live
                // settings before the write, so the restore target is what it used just before. An
                // adapter already secure keeps any existing backup, or gets one from the registry
                // cache via CreateBackup.
                if (!NetworkInterfaceHelper.HasSecureDnsEnabled(networkInterface))
                {
                    regStorage.CacheInterface(networkInterface.Id);
                    var backup = dnsBackups.FirstOrDefault(b => b.Adapter.Id == networkInterface.Id);

                    if (backup != null)
                    {
                        backup.NameServers = NetworkInterfaceHelper.DnsServerList(networkInterface);
                        backup.UseDhcp = regStorage.HasDnsViaDhcp(networkInterface.Id);
                        CacheDhcpServers(backup);
                    }
                    else
                    {
                        dnsBackups.Add(CreateBackup(networkInterface));
                    }

                    Logger.InfoFormat("Setting DNS {0} on {1} ({2})",
                                      CommonAlvelioData.SecDNS.BindAddress,
                                      networkInterface.Name,
                                      networkInterface.Id);
                    SetDNS(networkInterface.Id,
                           new List<IPAddress> { CommonAlvelioData.SecDNS.BindAddress },
                           flushCache);
                }
                else
                {
                    var backup = dnsBackups.FirstOrDefault(b => b.Adapter.Id == networkInterface.Id);

                    if (backup == null)
                    {
                        dnsBackups.Add(CreateBackup(networkInterface));
                    }

                    Logger.InfoFormat("Secure DNS already set on {0} ({1})",
                                      networkInterface.Name, networkInterface.Id);
                }
            }
            finally
            {
                // Runs on every exit, including when the adapter no longer exists, reporting the
                // feature as running and not overridden.
                _blackBoard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSInterfaceOverridden, false);
                _blackBoard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning, true);
                _blackBoard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunningButOverridden, false);
                Monitor.Exit(syncObject);
            }
        }

        /// <summary>
        /// Reverts secure dns interface back to default value
        /// </summary>
        /// <param name="networkInterface">Network Interface Card to request restoration for</param>
        /// <param name="setFlag">True when the secure dns should be flagged as no longer running</param>
        /// <param name="flushCache">should the system dns cache be flushed?</param>
        /// <param name="resetWithoutBackup">reset the dns to automatic even when no backup exists</param>
        private void SetDnsSetting(NetworkInterface networkInterface,
                                                  bool setFlag = true,
                                                  bool flushCache = true,
                                                  bool resetWithoutBackup = true)
        {
            // Reverts an adapter the registry marks as secure: its in-memory backup is dropped and
            // the registry cache decides the target. Static servers are written back; a DHCP
            // backup, one without servers, or no backup resets to automatic with an empty list,
            // the last only when resetWithoutBackup is true, which every caller here passes. An
            // adapter not marked secure is only logged, and setFlag reports SecDNSRunning false
            // either way.
            if (networkInterface == null)
            {
                throw new ArgumentNullException("networkInterface");
            }

            if (regStorage.HasSecureDnsEnabled(networkInterface.Id))
            {
                dnsBackups.RemoveAll(
                    b => b.Adapter.Id == networkInterface.Id);

                var backup = regStorage
                    .CachedValue(networkInterface.Id);

                // Example: a cache with UseDhcp false and servers S1, S2 writes S1, S2; a cache
                // with UseDhcp true writes an empty list.
                if (backup != null && !backup.UseDhcp &&
                    backup.NameServers != null)
                {
                    Logger.DebugFormat("Setting {1} ({2}): Revert to:{0}",
                                       string.Join(
                                              ";",
                                              backup
                                                  .NameServers),
                                       networkInterface.Name,
                                       networkInterface.Id);
                    SetDNS(networkInterface.Id, backup.NameServers, flushCache);
                }
                else
                {
                    if (backup == null)
                    {
                        Logger.InfoFormat("No DNS to revert to {0}, {1}",
                                          networkInterface.Name, networkInterface.Id);
                    }
                    else
                    {
                        Logger.InfoFormat("No static DNS to revert to {0}, {1}, {2}, dhcp {3}",
                                          networkInterface.Name, networkInterface.Id,
                                          string.Join(";", backup.NameServers ?? new List<IPAddress>()),
                                          backup.UseDhcp);
                    }

                    if (resetWithoutBackup || backup != null)
                    {
                        SetDNS(networkInterface.Id, new List<IPAddress>(), flushCache);
                    }
                }
            }
            else
            {
                Logger.WarnFormat("SecureDns Not Enabled {0}, {1}, {2}",
                                  networkInterface.Name, networkInterface.Id,
                                  NetworkInterfaceHelper.CurrentDnsString(networkInterface));
            }

            if (setFlag)
            {
                _blackBoard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning, false);
            }
        }

        /// <summary>
        /// Checks whether the secure dns server responds and releases or retakes the client dns accordingly
        /// </summary>
        /// <returns>true when the server didn't respond</returns>
        private bool CheckServerState(bool reenable = true)
        {
            // running is computed from the failure count before it is incremented, so the server
            // counts as down only after more than DownCount earlier failures. Example with
            // DownCount 5: failures one to six still report running; the seventh in a row reports
            // not running, sets rogueAppRunning and reverts the controlled adapter. One answer
            // resets the count, and a released adapter is retaken when reenable is true.
            var serverUp = IsServerRunning();
            var running = serverUp || !(failureCount > DownCount);

            if (!serverUp)
            {
                failureCount++;
                Logger.DebugFormat("Secure DNS server not responding {0} times, running {1}, max {2}",
                                   failureCount, running, DownCount);
            }
            else
            {
                failureCount = 0;
            }

            // Written on every probe; through RegisterForRunning this value feeds OffOn's
            // condition.
            _blackBoard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning, running);

            if (!running)
            {
                if (!rogueAppRunning)
                {
                    Logger.ErrorFormat("Secure DNS server down after {0} checks - releasing client DNS",
                                       failureCount);
                    rogueAppRunning = true;
                    // Releases the adapter through the disable path without changing isEnabled, so
                    // IsEnabled stays true and CheckConnection keeps probing.
                    ConfigureEnabledChange(false);
                }

                return true;
            }

            if (!serverUp)
            {
                // Not answering but still within tolerance: returns true so CheckConnection
                // schedules an early recheck.
                return true;
            }

            if (rogueAppRunning && reenable)
            {
                Logger.DebugFormat("Secure DNS server responding again - retaking client DNS");
                rogueAppRunning = false;
                failureCount = 0;
                ConfigureEnabledChange(true);
            }

            return false;
        }

        private bool IsServerRunning()
        {
            // Five-second probe used for the failure count; the takeover paths call
            // VerifyRunningServer with true as first argument instead.
            return DnsSettingHelper.VerifyRunningServer(false, 5, null);
        }

        /// <summary>
        /// sets the dns for network interface
        /// </summary>
        /// <param name="id">network adapter id</param>
        /// <param name="DNS">the dns list to set</param>
        /// <param name="flushCache">should the system dns cache should be flushed? </param>
        public void SetDNS(string id, List<IPAddress> DNS, bool flushCache = true)
        {
            // Writes through WMI first, then checks the outcome: an empty list means automatic,
            // and if the registry then doesn't show DHCP, or a non-empty list isn't in effect, the
            // registry storage writes the setting directly. A WMI exception also falls back to the
            // registry write. Example: a bind address that WMI did not apply makes
            // VerifySettingInEffect false, causing a registry write and setChanged true.
            bool setChanged = false;
            try {
                DnsSettingHelper.WmiSetDns(id
                        , DNS, false);
                
                var setToDhcp = DNS.Count == 0;
                if (setToDhcp && !regStorage.HasDnsViaDhcp(id))
                {
                    Logger.ErrorFormat("DHCP candidate setting changed");
                    regStorage.SetDnsServer(id, DNS, false);
                    setChanged = true;
                }
                else if (!setToDhcp && !DnsSettingHelper.VerifySettingInEffect(id, DNS))
                {
                    Logger.ErrorFormat("NON-DHCP candidate setting changed {0}",
                                       string.Join(";", DNS));
                    regStorage.SetDnsServer(id, DNS, false);
                    setChanged = true;
                }

            } catch (Exception e) {
                Logger.Error("Dns WMI - Set", e);
                regStorage.SetDnsServer(id, DNS, false);
                setChanged = true;
            }
            if (flushCache)
            {
                // The flush receives whether the registry fallback was used.
                DnsCacheHelper.FlushMyCache(setChanged, default(TimeSpan));
            }
        }

        private void EnableSecureDns()
        {
            Logger.InfoFormat("Enabling SecDNS");
            // Goes through the IsEnabled setter, so a repeated enable is ignored.
            IsEnabled = true;
        }

        private void DisableSecureDns()
        {
            Logger.InfoFormat("Disabling SecDNS");
            // Goes through the IsEnabled setter, which runs the revert path even when already
            // disabled.
            IsEnabled = false;
        }

        /// <summary>
        /// disposes the timers
        /// </summary>
        public void Dispose()
        {
            // Releases only the timers; subscriptions, network event handlers and DNS settings
            // stay as they are, which Stop and StopMonitoring deal with.
            if (checkDnsTimer != null)
            {
                checkDnsTimer.Dispose();
                checkDnsTimer = null;
            }

            if (connectionCheckTimer != null)
            {
                connectionCheckTimer.Dispose();
                connectionCheckTimer = null;
            }
        }
        
        #endregion
        #endregion

        /// <summary>
        /// Backup of the dns settings of a network interface
        /// </summary>
        private class AdapterDnsBackup
        {
            /// <summary>
            /// Snapshot of the adapter when the backup was made; lookups compare its Id.
            /// </summary>
            public NetworkInterface Adapter { get; set; }

            /// <summary>
            /// When true, CacheDhcpServers may replace NameServers with the DHCP servers the
            /// registry knows.
            /// </summary>
            public bool UseDhcp { get; set; }

            /// <summary>
            /// May be null for a DHCP backup whose DHCP servers the registry doesn't know.
            /// </summary>
            public IEnumerable<IPAddress> NameServers { get; set; }
        }
    }
}
