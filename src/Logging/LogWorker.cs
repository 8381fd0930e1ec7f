using System;
using System.Reflection;
using System.ServiceModel;
using log4net;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Logging;
using Belrabex.Utilities.Logging.StatsLog;
using Belrabex.Utilities.Policy;
using Agent.Core.Licensing;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;
using EventKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.EventKeys;

namespace Agent.Core.Logging
{
    /// <summary>
    /// Logging interface class
    /// </summary>
    public class LogWorker
    {
        /// <summary>
        /// One logger for the whole class, named after LogWorker.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Taken by ClearLogs, GetInitialLogs and InternalGetLogs so that clearing and reading the
        /// store never overlap. The write methods do not take it.
        /// </summary>
        private static readonly object LockObj = new object();

        private LogStorage _log;
        private LogForwarder _logForwarder;
        private LicenseWorker _licenseWorker;

        /// <summary>
        /// Volatile because of the double-checked lock in Instance(). Without it, another thread
        /// could see a reference to an object that is not fully built yet.
        /// </summary>
        private static volatile LogWorker _instance;
        private static readonly object ObjLock = new object();

        private PingForwarder _pingForwarder;

        private readonly IBlackBoard _blackBoard;
        private TimeSpan _pingForwardingInterval;
        private TimeSpan _pingRescheduleInterval;

        private static readonly SecurityUtility ApplicationSecurityUtility = SecurityUtility.CreateSecurityUtilityObject();

        /// <summary>
        /// Property holding singleton instance 
        /// </summary>
        public static LogWorker Instance()
        {
            if (_instance == null)
            {
                // The second null check inside the lock stops two threads that both passed the
                // outer check from each creating an instance.
                lock (ObjLock)
                {
                    if (_instance == null)
                    {
                        _instance = new LogWorker();
                    }
                }
            }
            return _instance;
        }


        /// <summary>
        /// LogWorker constructor
        ///  Setup connections to log database
        /// </summary>
        private LogWorker(LogStorage logStorage = null, LogForwarder logForwarder = null, LicenseWorker licenseWorker = null, IBlackBoard blackBoard = null) {
            // Instance() is the only caller and passes no arguments, so in practice every
            // dependency below comes from its default.
            _licenseWorker = licenseWorker ?? LicenseWorker.Instance;

            // Construct log store
            _log = logStorage ?? LogStorageFactory.CreateStorage(
                        Belrabex.Utilities.CommonAlvelioData.DataPath +
                        Belrabex.Utilities.CommonAlvelioData.SqlLiteLogsDat,
                        LogStorage.StorageType.SQLite);

            _blackBoard = blackBoard ?? BlackBoard.Instance;

            var policyWrapper = new PolicyWrapper(_blackBoard);


            // The ping intervals are only set by these policy callbacks. Until a callback runs
            // they stay TimeSpan.Zero, and a PingForwarder built before then gets zero intervals.
            var polOpsInterval = policyWrapper.Get<TimeSpan>(PolicyKeys.PingForwardingInterval);
            polOpsInterval.Subscribe((sender, value) => this._pingForwardingInterval = value.PolicySetting.GetValue());

            var polPingReschedule = policyWrapper.Get<TimeSpan>(PolicyKeys.PingRescheduleInterval);
            polPingReschedule.Subscribe((sender, value) => this._pingRescheduleInterval = value.PolicySetting.GetValue());

            var loggingPolicy = policyWrapper.Get<bool>(PolicyKeys.ForwardingFeature);
            loggingPolicy.Subscribe((sender, value) => {
                var loggingFeature = value.PolicySetting.GetValue();
                var licenseFeature = value.PolicySetting.LicenseFeatureAvailable;
                // Forwarding runs only when the policy flag and the licensed feature are both
                // true. If either one is false, any running forwarder is disposed.
                var enabled = loggingFeature && licenseFeature;
                EnableLogForwarding(enabled, logForwarder);
            });

            // A newly registered license changes what the pings are sent with, so the ping
            // forwarder is rebuilt with the new license.
            _blackBoard.Subscribe<Belrabex.Utilities.Licensing.LicenseReturnData>(EventKeys.LicenseRegistered, (changeType, deprecated, valueFromBlackboard) => {
                Log.DebugFormat("License registered - reload log forwarder to resend logs with new key");


                // The old forwarder is disposed first so two ping forwarders never run at the same
                // time.
                if (_pingForwarder != null)
                {
                    _pingForwarder.Dispose();
                    _pingForwarder = null;
                }

                _pingForwarder = new PingForwarder(TimeSpan.FromSeconds(3), _pingForwardingInterval, _pingRescheduleInterval, _licenseWorker.GetLicense());

            });
        }

        private void EnableLogForwarding(bool enabled, LogForwarder forwarder = null)
        {
            if (enabled)
            {

                // Enabling again while a forwarder is already running replaces it instead of
                // leaving a second one alive.
                if (_logForwarder != null)
                {
                    _logForwarder.Dispose();
                    _logForwarder = null;
                }

                // Things looks nice and we should send logs
                Log.DebugFormat("[EnableLogForwarding] Enabling log forwarding\r\n");
                _logForwarder = forwarder ?? CreateLogForwarder();
            }
            else
            {
                Log.DebugFormat("[EnableLogForwarding] Disabling log forwarding\r\n");

                if (_logForwarder != null)
                {
                    _logForwarder.Dispose();
                    _logForwarder = null;
                }
            }

        }

        public void ReloadLogForwarder() {
            if (_logForwarder != null) {
                _logForwarder.Dispose();
            }
            _logForwarder = CreateLogForwarder();
        }

        /// <summary>
        /// The license is read here, so each forwarder keeps the license that was current when it
        /// was created.
        /// </summary>
        private LogForwarder CreateLogForwarder() {
            var forwardingInterval = TimeSpan.FromSeconds(3);
            var license = _licenseWorker.GetLicense();
            var forwardBatchSize = Belrabex.Utilities.CommonAlvelioData.ForwardBatchSize;
            var forwardQueueSize = Belrabex.Utilities.CommonAlvelioData.ForwardQueueSize;
            return new LogForwarder(forwardingInterval, license, batchSize: forwardBatchSize, queueSize: forwardQueueSize);
        }

        /// <summary>
        /// Write one log entry to the log
        /// </summary>
        /// <param name="statsLog">statistichs log message</param>
        public void WriteToStatsLog(StatsLogMessage statsLog) {
            // When forwarding is disabled, statistics are dropped without any error.
            if (_logForwarder != null) {
                _logForwarder.Enqueue(statsLog);
            }
        }
                
        /// <summary>
        /// Each call restarts pinging from the beginning with the current intervals and license.
        /// </summary>
        public void Ping() {
            if (_pingForwarder != null)
            {
                _pingForwarder.Dispose();
                _pingForwarder = null;
            }

            _pingForwarder = new PingForwarder(TimeSpan.FromSeconds(3), _pingForwardingInterval, _pingRescheduleInterval, _licenseWorker.GetLicense());
        }

        /// <summary>
        /// Write one log entry to the log
        /// </summary>
        /// <param name="resourceKey">Resource key of the action</param>
        /// <param name="actionParams">Actionparameters as a string array</param>
        public void WriteToLog(string resourceKey, string actionParams, LogCategory logCategory, LogEventType eventType)
        { 
            // Only the resource key and the parameters are encrypted. Category and event type stay
            // plain text because the storage filters on those strings.
            var log = new Log(DateTime.Now, ApplicationSecurityUtility.EncryptString(resourceKey), logCategory.ToString(), eventType.ToString(), ApplicationSecurityUtility.EncryptString(actionParams));
            this._log.SaveLog(log);
        }

        /// <summary>
        /// Write one log entry to the log with specified timestamp
        /// </summary>
        /// <param name="resourceKey">Resource key of the action</param>
        /// <param name="actionParams">Actionparameters as a string array</param>
        /// <param name="logdate">Log entry timestamp * added as we needed to insert for specific dates for some license features</param>
        public void WriteToLogWithDate(string resourceKey, string actionParams, LogCategory logCategory, LogEventType eventType, DateTime logdate) {
            var log = new Log(logdate, ApplicationSecurityUtility.EncryptString(resourceKey), logCategory.ToString(), eventType.ToString(), ApplicationSecurityUtility.EncryptString(actionParams));
            this._log.SaveLog(log);
        }

        /// <summary>
        /// Get the current logs
        /// </summary>
        /// <param name="logCategory">Category/type of logs to get, ANY for all logs</param>
        /// <param name="sortColumn">Column to sort logs by</param>
        /// <param name="sortOrder">Order of said sorting</param>
        /// <param name="maxEntries">Maximum number of logs to get</param>
        /// <returns>List of log objects, COPIES of the actual logs in the log store</returns>
        public LogList GetLogs(LogCategory logCategory, string sortColumn, string sortOrder, int maxEntries)
        {
            // The range runs from the earliest possible time up to the moment of the call. Entries
            // written later or given a future date through WriteToLogWithDate are left out.
            return this.InternalGetLogs(logCategory, LogEventType.ANY, DateTime.MinValue, DateTime.Now, sortColumn, sortOrder, maxEntries);
        }

        /// <summary>
        /// Get the current logs
        /// </summary>
        /// <param name="logCategory">Category/type of logs to get, ANY for all logs</param>
        /// <param name="sortColumn">Column to sort logs by</param>
        /// <param name="sortOrder">Order of said sorting</param>
        /// <param name="maxEntries">Maximum number of logs to get</param>
        /// <returns>List of log objects, COPIES of the actual logs in the log store</returns>
        public LogList GetLogs(LogCategory logCategory, LogEventType eventType, DateTime dateFrom, DateTime dateTo, string sortColumn, string sortOrder, int maxEntries)
        {
            return this.InternalGetLogs(logCategory, eventType, dateFrom, dateTo, sortColumn, sortOrder, maxEntries);
        }

        public void ClearLogs()
        {
            lock (LockObj) {
                try {
                    // Only USER entries older than three months are removed. AddMonths clamps the
                    // day to the end of the month, so a call on the 31st cuts off at the last day
                    // of a shorter month.
                    _log.ClearLogs(DateTime.Now.AddMonths(-3), new[] { LogCategory.USER.ToString() });
                } catch (Exception ex) {
                    // The failure is only traced and never rethrown, so a failed cleanup does not
                    // reach the caller.
                    System.Diagnostics.Trace.Write("Error while storing to blacklist(URLList): " + ex);
                    // Supress Exception
                }
            }
        }

        /// <summary>
        /// Get the initial set of logs (used when connecting to client UI)
        /// </summary>
        /// <param name="logCategory">Category/type of logs to get, ANY for all logs</param>
        /// <param name="sortColumn">Column to sort logs by</param>
        /// <param name="sortOrder">Order of said sorting</param>
        /// <returns>List of log objects, COPIES of the actual logs in the log store</returns>
        public LogList GetInitialLogs(LogCategory logCategory, LogEventType eventType, string sortColumn, string sortOrder) {
            var retList = new LogList();

            lock (LockObj) {
                try {
                    // Decryption runs inside the try. If it throws, the loop stops and the caller
                    // gets only the entries decoded before the failure.
                    var logs = _log.GetInitalLogs(logCategory.ToString(), eventType.ToString(), sortColumn, sortOrder);
                    foreach (var logEntry in logs) {
                        retList.Add(new Log {
                            ActionResourceKey = ApplicationSecurityUtility.DecryptString(logEntry.ActionResourceKey),
                            ActionParams = ApplicationSecurityUtility.DecryptString(logEntry.ActionParams),
                            Category = logEntry.Category,
                            EventType = logEntry.EventType,
                            Timestamp = logEntry.Timestamp 
                        });
                    }
                } catch (Exception ex) {
                    System.Diagnostics.Trace.Write("Error while getting inital logs: " + ex);
                }
            }
            // Never null. It is empty when the store read fails.
            return retList;
        }

        /// <summary>
        /// Used by both GetLogs overloads. It follows the same lock and partial-result rules as
        /// GetInitialLogs.
        /// </summary>
        private LogList InternalGetLogs(LogCategory logCategory, LogEventType eventType, DateTime dateFrom, DateTime dateTo, string sortColumn, string sortOrder, int maxEntries)
        {
            var retList = new LogList();

            lock (LockObj) {
                try {
                    var logs = _log.GetLogs(dateFrom, dateTo, logCategory.ToString(), eventType.ToString(), sortColumn, sortOrder, maxEntries);
                    foreach (var logEntry in logs) {
                        retList.Add(new Log {
                            ActionResourceKey = ApplicationSecurityUtility.DecryptString(logEntry.ActionResourceKey),
                            ActionParams = ApplicationSecurityUtility.DecryptString(logEntry.ActionParams),
                            Category = logEntry.Category,
                            EventType = logEntry.EventType,
                            Timestamp = logEntry.Timestamp
                        });
                    }
                } catch (Exception ex) {
                    System.Diagnostics.Trace.Write("Error while getting logs: " + ex);
                }
            }

            return retList;
        }
    }
}
