/*
 * Keeps the agent's catalogs, bloom filter and policy current by polling XmlCatalogManager on a
 * timer and raising the public delegate fields when a fetched item is reported as Different.
 * _voUpdateTimer's Elapsed handler switches itself off, runs the private CheckForUpdate, then
 * re-arms with the normal update interval or, after an exception, the error retry interval. The
 * State flag guards against overlap: a check that starts while another is WORKING returns without
 * doing anything. Both intervals are read from policy settings, and subscriptions keep them in
 * step with policy changes. A successful pass writes AgentVersion and LastUpdateDate into the
 * SystemState shared through SystemStateService.
 */
using System;
using System.Reflection;
using System.IO;
using System.Timers;
using log4net;
using Agent.Core.Configuration;
using Belrabex.Utilities;
using Agent.Core.Logging;
using System.Xml;
using Belrabex.Utilities.Policy;
using Agent.Core.SystemStates;
using Belrabex.Utilities.BlackBoard;
using static Belrabex.Utilities.CommonAlvelioData.BlackBoard;
using System.Runtime.Serialization;
using BELRABEX.DownloadManager.Lib;
using BELRABEX.DownloadManager.Lib.FileDownloads;
using Agent.Core.XMLCatalogs;

namespace Agent.Core.Updating
{
    public class UpdateWorker
    {
        #region --- Delegates ---

        /// <summary>
        /// Each delegate is invoked only after a null check. Timer-driven checks run them on the
        /// thread that raises System.Timers.Timer.Elapsed, usually a thread-pool thread, not on a
        /// UI thread.
        /// </summary>
        public OnUpdateAvailable OnUpdateAvailable;
        public OnUpdateCheckCompleted OnUpdateCheckCompleted;
        public OnUpdateDownloaded OnUpdateDownloaded;
        public OnUpdateDownloadError OnUpdateDownloadError;
        public OnUpdateException OnUpdateException;
        public OnUpdateStarted OnUpdateStarted;
        public OnXMLCatalogUpdated OnXMLCatalogUpdated;
        public OnBloomFilterUpdated OnBloomFilterUpdated;
        public OnPolicyUpdated OnPolicyUpdated;

        [DataContract]
        public enum UpdateWorkerReturnStates
        {
            [EnumMember]
            OK,
            [EnumMember]
            NEED_UNINSTALL,
            [EnumMember]
            NEED_RENEGOTIATE,
            [EnumMember]
            XML_DOWNLOADED,
            [EnumMember]
            EXCEPTION,
            [EnumMember]
            UPDATE_AVAILABLE,
            [EnumMember]
            UPDATE_DOWNLOADED,
            [EnumMember]
            MESSAGES_AVAILABLE
        }

        public class UpdateWorkerReturnState
        {
            /// <summary>
            /// Starts as OK. CheckForUpdate overwrites it with XML_DOWNLOADED when any fetched item
            /// is Different.
            /// </summary>
            public UpdateWorkerReturnStates ReturnStates = UpdateWorkerReturnStates.OK;
            public Exception Exception;
            public bool IsUserTriggered = false;
        }
        #endregion

        public enum WorkerState
        {
            WORKING,
            SLEEPING
        }


        /// <summary>
        /// Set to WORKING when a check starts. It goes back to SLEEPING when the check ends or when
        /// a catalog fetch throws.
        /// </summary>
        public WorkerState State { get; private set; }

        /// <summary>
        /// Created on the first read of Instance. Because the constructor is public, other
        /// instances with their own timers can also exist.
        /// </summary>
        private static UpdateWorker _voUpdateWorker;
        private readonly SystemState _systemState;

        private readonly Timer _voUpdateTimer;
        private readonly Timer _voSleepBetweenErrorRetrysTimer;

        #region Logging
        /// <summary>
        /// log4net logger named after the declaring type, UpdateWorker.
        /// </summary>
        private static readonly ILog s_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static LogWorker _log
        {
            get { return LogWorker.Instance(); }
        }
        #endregion

        private PolicyWrapper _policyWrapper;
        /// <summary>
        /// The two policy subscriptions refresh these fields. The timers pick up a new value only
        /// when their Interval is next assigned, so a policy change takes effect at the next
        /// re-arm, not immediately.
        /// </summary>
        private TimeSpan _updateInterval;
        private TimeSpan _updateErrorRetryInterval;

        public static UpdateWorker Instance { get { return _voUpdateWorker ?? (_voUpdateWorker = new UpdateWorker()); } }

        #region Config getters
        private static double _updateCheckInterval
        {
            get
            {
                string voInterval = ConfigWorker.Instance.GetValue(Belrabex.Utilities.Configuration.Keys.UPDATECHECKINTERVAL, false);

                if (String.IsNullOrEmpty(voInterval))
                    voInterval = ConfigWorker.DefaultUpdateCheckInterval;

                return Convert.ToDouble(voInterval);
            }
        }


        /// <summary>
        /// Returns the default time in milliseconds (15 minutes) to wait before retrying after an error.
        /// </summary>
        /// <returns>A double representing the default error retry interval in milliseconds</returns>
        private static double _defaultErrorRetryInterval
        {
            // 900000 ms = 15 × 60 × 1000, i.e. 15 minutes.
            get { return 900000d; }
        }

        #endregion Config getters

        /// <summary>
        /// Initializes the UpdateWorker, and the internal timer with the correct Interval and Event.
        /// </summary>
        public UpdateWorker()
        {
            // Takes the SystemState shared through SystemStateService, so the AgentVersion and
            // LastUpdateDate written here can be read by anyone else using that singleton.
            _systemState = SystemStateService.Singleton.GetCurrentState();
            this.State = WorkerState.SLEEPING;

            _policyWrapper = new PolicyWrapper(null);
            IPolicySetting<TimeSpan> updatePolicy = _policyWrapper.Get<TimeSpan>(PolicyKeys.UpdateInterval);
            IPolicySetting<TimeSpan> errorRetryPolicy = _policyWrapper.Get<TimeSpan>(PolicyKeys.UpdateErrorRetryInterval);

            // Takes the initial values now. The subscriptions below only cover later changes.
            _updateInterval = updatePolicy.GetValue();
            _updateErrorRetryInterval = errorRetryPolicy.GetValue();

            updatePolicy.Subscribe(delegate(object sender, PolicyChangedEventArgs<TimeSpan> val) { _updateInterval = val.PolicySetting.GetValue(); });
            errorRetryPolicy.Subscribe(delegate(object sender, PolicyChangedEventArgs<TimeSpan> val) { _updateErrorRetryInterval = val.PolicySetting.GetValue(); });

            _voUpdateTimer = new Timer();
            // The first timed check therefore runs one full update interval after construction,
            // not immediately.
            _voUpdateTimer.Interval = _updateInterval.TotalMilliseconds;
            _voUpdateTimer.Elapsed += _voUpdateTimer_Elapsed;
            _voUpdateTimer.Enabled = true;

            _voSleepBetweenErrorRetrysTimer = new Timer();
            _voSleepBetweenErrorRetrysTimer.Interval = _updateErrorRetryInterval.TotalMilliseconds;
            _voSleepBetweenErrorRetrysTimer.Elapsed += _voSleepBetweenErrorRetrysTimer_Elapsed;
            // Starts disabled. Only the EXCEPTION branch of the private CheckForUpdate arms it.
            _voSleepBetweenErrorRetrysTimer.Enabled = false;
        }

        #region Check voor updates

        /// <summary>
        /// Checks for new updates of the Agent Software.
        /// </summary>
        /// <param name="notifyUser">A bool specifying if the user needs to be notified of a special error.</param>
        public void CheckForUpdate(bool notifyUser)
        {
            // Errors are logged here, and reported to OnUpdateException when the user is to be
            // notified; no retry is scheduled for a failed call through this overload.
            try
            {
                // Passes isUserTriggered as false, so this call counts as a non-user-triggered
                // check.
                CheckForUpdate(notifyUser, false);
            }
            catch (Exception e)
            {
                s_log.Error("Something went wrong when checking for updates", e);
                if (notifyUser && this.OnUpdateException != null)
                {
                    this.OnUpdateException.Invoke(notifyUser);
                }
            }
        }

        /// <summary>
        /// Called when the internal timer has expired.
        /// Checks for a new update, while saving the result of the internal state and logging.
        /// In the case of an exception it will wait the error retry interval before the next attempt.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The eventargs of the event.</param>
        private void _voUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabling the timer first keeps a slow check from overlapping the next Elapsed
            // event.
            _voUpdateTimer.Enabled = false;
            _voUpdateTimer.Interval = _updateInterval.TotalMilliseconds;

            try
            {
                bool notifyUser = false;
                bool isUserTriggered = false;

                CheckForUpdate(notifyUser, isUserTriggered);

                _voUpdateTimer.Interval = _updateInterval.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                s_log.Error("Could not check for updates", ex);

                // Any exception from the check, such as one rethrown after a failed catalog fetch,
                // delays the next attempt by the error retry interval instead of the normal one.
                _voUpdateTimer.Interval = _updateErrorRetryInterval.TotalMilliseconds;
            }

            // Re-enabled whatever the outcome, so polling continues after failures.
            _voUpdateTimer.Enabled = true;
        }

        private void _voSleepBetweenErrorRetrysTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Acts as a one-shot timer: it disables itself before checking. It passes
            // isUserTriggered as true, so a repeated EXCEPTION result invokes OnUpdateException
            // instead of re-arming this timer.
            _voSleepBetweenErrorRetrysTimer.Enabled = false;

            bool voNotifyUser = false;
            bool voIsUserTriggered = true;

            CheckForUpdate(voNotifyUser, voIsUserTriggered);
        }

        /// <summary>
        /// Checks for updates.
        /// </summary>
        private void CheckForUpdate(bool notifyUser, bool isUserTriggered)
        {
            // A call made while a check is already WORKING returns silently, with no result and no
            // delegate raised.
            if (this.State.Equals(WorkerState.SLEEPING))
            {
                this.State = WorkerState.WORKING;

                UpdateWorkerReturnState ret = new UpdateWorkerReturnState();
                ret.ReturnStates = UpdateWorkerReturnStates.OK;
                Belrabex.Utilities.Policy.Policy policy;
                try
                {
                    // check XML's
                    XmlCatalogManager.Instance.GetBankerCatalog();
                    // The items are fetched in order: banker, patch, bloom filter, then policy. If
                    // one throws, the rest are not fetched.
                    XmlCatalogManager.Instance.GetPatchCatalog();
                    XmlCatalogManager.Instance.GetBloomFilter();
                    policy = XmlCatalogManager.Instance.GetPolicy();
                }
                catch
                {
                    // State is reset before rethrowing. Otherwise it would stay WORKING and every
                    // later check would be skipped.
                    this.State = WorkerState.SLEEPING;
                    throw;
                }

                // The states are read only after all four fetches succeed, and each is compared
                // against Different below.
                XmlCatalogManager.State voBankerState = XmlCatalogManager.Instance.BankerCatalogState;
                XmlCatalogManager.State voPatchState = XmlCatalogManager.Instance.PatchCatalogState;
                XmlCatalogManager.State voBloomFilterState = XmlCatalogManager.Instance.BloomFilterState;
                XmlCatalogManager.State voPolicyState = XmlCatalogManager.Instance.PolicyState;
                // Set to LATEST on every pass where the fetches succeed, whatever the item states
                // are.
                _systemState.AgentVersion = SystemState.AgentState.LATEST;

                // The banker and patch catalogs share one notification. If both are Different,
                // OnXMLCatalogUpdated is still invoked once.
                if (voBankerState.Equals(XmlCatalogManager.State.Different) || voPatchState.Equals(XmlCatalogManager.State.Different))
                {
                    // new Xml?
                    ret.ReturnStates = UpdateWorkerReturnStates.XML_DOWNLOADED;

                    if (OnXMLCatalogUpdated != null)
                    {
                        OnXMLCatalogUpdated.Invoke(notifyUser);
                    }
                }

                // These checks are independent ifs, so one pass can raise several delegates. For
                // example, a Different bloom filter and a Different policy raise both
                // OnBloomFilterUpdated and OnPolicyUpdated.
                if (voBloomFilterState.Equals(XmlCatalogManager.State.Different))
                {
                    // new Xml?
                    ret.ReturnStates = UpdateWorkerReturnStates.XML_DOWNLOADED;

                    if (OnBloomFilterUpdated != null)
                    {
                        OnBloomFilterUpdated.Invoke(notifyUser);
                    }
                }

                if (voPolicyState.Equals(XmlCatalogManager.State.Different))
                {
                    // new Xml?
                    ret.ReturnStates = UpdateWorkerReturnStates.XML_DOWNLOADED;

                    if (OnPolicyUpdated != null)
                    {
                        // Hands listeners the policy object returned by GetPolicy during this
                        // pass.
                        OnPolicyUpdated.Invoke(policy);
                    }
                }

                // On EXCEPTION, and only when OnUpdateException has a listener: a background check
                // with neither flag set arms the 15-minute retry timer; otherwise the listener is
                // told directly.
                if (ret.ReturnStates.Equals(UpdateWorkerReturnStates.EXCEPTION))
                {
                    if (this.OnUpdateException != null)
                    {
                        if (!isUserTriggered && !notifyUser)
                        {
                            _voSleepBetweenErrorRetrysTimer.Interval = _defaultErrorRetryInterval;
                            _voSleepBetweenErrorRetrysTimer.Enabled = true;
                        }
                        else
                        {
                            this.OnUpdateException.Invoke(notifyUser);
                        }
                    }
                }

                // Reached only after successful fetches, so a failed pass leaves the previous
                // LastUpdateDate in place.
                _systemState.LastUpdateDate = DateTime.Now;

                this.State = WorkerState.SLEEPING;
            }
        }

        #endregion

        #region Download stuff

        /// <summary>
        /// Is called when a file has been successfully downloaded by the DownloadManager
        /// </summary>
        /// <param name="fileDownload">A reference to the completed download</param>
        private void downloadJob_OnCompleted(FileDownloadJob fileDownload)
        {
            // Listeners are told of success only when the completed file is actually present on
            // disk.
            if (File.Exists(fileDownload.FileDownload.CompletePath))
            {
                if (this.OnUpdateDownloaded != null)
                {
                    if (this.OnUpdateDownloaded != null)
                    {
                        this.OnUpdateDownloaded(true);
                    }
                }
            }
        }

        /// <summary>
        /// If a download has failed, or the integrity check for the download has failed, this method will be called.
        /// First it deletes the failed file if present, then it calls its listeners if they exists.
        /// </summary>
        /// <param name="fileDownload">Reference to the failed FileDownload</param>
        private void downloadJob_OnDownloadFailed(FileDownloadJob fileDownload)
        {
            if (File.Exists(fileDownload.FileDownload.CompletePath))
            {
                // The failed or corrupt file is removed before listeners are told, so they never
                // see it on disk.
                File.Delete(fileDownload.FileDownload.CompletePath);
            }

            if (this.OnUpdateDownloadError != null)
                this.OnUpdateDownloadError(true);
        }
        #endregion
    }
}
