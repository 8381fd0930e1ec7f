/*
 * Manages the agent's license: loads the stored license, registers activation keys by downloading
 * a license from the licensing endpoint, saves it, and publishes its per-feature availability on
 * the blackboard. Activation keys arrive through a blackboard subscription set up in the
 * constructor, and each one goes to Register. Register is serialized by a static monitor and
 * returns a code that strict mode uses to decide whether to retry or end the process. The current
 * license is held in a static field shared by every instance. Register and RenewLicense update it,
 * and GetLicense reads it lazily.
 */
namespace Agent.Core.Licensing
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Runtime.CompilerServices;
    using Configuration;
    using Logging;
    using Belrabex.Utilities;
    using Belrabex.Utilities.Configuration.DebugFlags;
    using Belrabex.Utilities.BlackBoard;
    using Belrabex.Utilities.Policy;
    using Belrabex.Utilities.Licensing;

    public class LicenseWorker : ILicenseWorker
    {
        #region Fields

        protected static log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        protected readonly ConfigWorker _configWorker;
        protected readonly BlackBoard _blackboard;
        /// <summary>
        /// When true, a failed registration of a newly published key is retried and then ends the
        /// process; the monitoring worker sets it before it publishes a key file.
        /// </summary>
        private bool _strict = false;
        /// <summary>
        /// Static, so every instance's Register calls share one monitor and never run at the same
        /// time.
        /// </summary>
        protected static readonly object Licensingsynch = new object();
        private static LicenseWorker _instance;
        /// <summary>
        /// Static and shared across instances; it stays null until GetLicense loads a stored
        /// license or RenewLicense saves one.
        /// </summary>
        private static License _currentLicense = null;
        /// <summary>
        /// Guards singleton creation and the first license load. Instance holds it while calling
        /// GetLicense, which locks it again; this works because Monitor locks are re-entrant.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Static, so each new instance replaces the wrapper built by the previous one.
        /// </summary>
        private static PolicyWrapper _policyWrapper;

        #endregion

        public bool Strict
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _strict; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _strict = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseWorker(ConfigWorker configWorker = null, BlackBoard blackboard = null)
        {
            _configWorker = configWorker ?? ConfigWorker.Instance;
            _blackboard = blackboard ?? BlackBoard.Instance;




            // Every value written to the activation key is echoed to the "read" key and then
            // registered, so a key file dropped by the monitoring worker ends up here.
            _blackboard.Subscribe<string>(
                                CommonAlvelioData.BlackBoard.NonPolicyKeys.LicenseActivationKey,
                                            (change, key, value) =>
                                            {
                                                _blackboard.SetValue(
                                                    CommonAlvelioData.BlackBoard.NonPolicyKeys.
                                                                      LicenseActivationKeyRead,
                                                                                    value);
                                                Log.InfoFormat("License activation key changed [{0}]", value);

                                                var returncode = Register(value);

                                                // Let's log it out for future use in the tests
                                                Log.DebugFormat("Registration code [{0}]", returncode);


                                                //if the agraant is set to strict we exit eith code -1 if we are not succesfoul in registring the license
                                                if (!Strict)
                                                    return;


                                                // Up to five more attempts with growing pauses: x =
                                                // 0..4 sleeps 0, 1, 2, 3 and 4 seconds, so the extra
                                                // wait is at most 10 s. The loop stops as soon as a
                                                // success code comes back.
                                                for (int x = 0; x < 5 && !IsSucessRC(returncode); x++)
                                                {
                                                    Thread.Sleep(x * 1000);
                                                    returncode = Register(value);
                                                    Log.DebugFormat("Registration code [{0}] retry[{1}], max[{2}] [{3}] ms since last", returncode, x, 5, x * 1000);
                                                }

                                                if (IsSucessRC(returncode))
                                                    return;


                                                // This point is reached only in strict mode after
                                                // every attempt failed. Writing the event log can
                                                // fail, so that error is only logged and the process
                                                // still exits with -1.
                                                Log.DebugFormat("Product exit!!");

                                                try
                                                {
                                                    EventLog.WriteEntry("AlvelioAgent", "The Alvelio License has expired. The agent is exiting..", EventLogEntryType.Error);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Debug("Failed to log ERROR to Events log!", ex);
                                                }

                                                Environment.Exit(-1);

                                            });

            _policyWrapper = new PolicyWrapper(_blackboard);

            IPolicySetting<bool> betaFeature = _policyWrapper.Get<bool>(CommonAlvelioData.BlackBoard.PolicyKeys.BetaFeature);
            // Turns all debug flags on only when the beta policy value is true and the license
            // grants the feature. A false value does not turn them off.
            betaFeature.Subscribe(new PolicyChangedEventHandler<bool>((s, val) =>
            {
                Log.DebugFormat("Beta flag changed! verifing flag.."
                                                + "enabled [" + val.PolicySetting.GetValue() + "], beta license present ["
                                                + val.PolicySetting.LicenseFeatureAvailable);

                bool shouldEnableBetaFlag = val.PolicySetting.GetValue() && val.PolicySetting.LicenseFeatureAvailable;

                if (shouldEnableBetaFlag)
                    DebugFlagsCtrl.UseAllSet(true);
            }));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsSucessRC(RegisterLicenseReturnCode c)
        {
            // Success means SUCCESS, HAS_LA or AUTO_RENEWAL. DOWNGRADE counts as a failure, so an
            // empty key in strict mode is retried and ends in exit.
            return c.Equals(RegisterLicenseReturnCode.SUCCESS) || c.Equals(RegisterLicenseReturnCode.HAS_LA) || c.Equals(RegisterLicenseReturnCode.AUTO_RENEWAL);
        }

        public static LicenseWorker Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Double-checked creation: the outer test avoids taking the lock once the instance
                // exists, and the inner test stops two threads from both constructing it. The
                // license is loaded right away so blackboard feature keys are populated.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LicenseWorker();
                            _instance.GetLicense();
                        }
                    }
                }

                return _instance;
            }
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        public License GetLicense()
        {
            // Only the first call with no cached license reads storage; later calls return the
            // cached object without republishing features.
            if (_currentLicense == null)
            {
                lock (_lock)
                {
                    try
                    {
                        // If no license is stored, the free license is registered with an empty
                        // key. RenewLicense sets _currentLicense when the save succeeds, so the
                        // null check below tells whether it failed.
                        _currentLicense = _configWorker.GetLicense();
                    }
                    catch (Belrabex.Utilities.Storage.LicenseDoesntExistException)
                    {
                        //Register the Alvelio Free license for this.
                        Register(string.Empty);

                        if (_currentLicense == null)
                        {
                            Log.ErrorFormat("No license available after registering the free license");
                        }
                    }
                }

                if (_currentLicense != null)
                {
                    // Publishes one LICENSE-aspect flag per value of the Features enum, so
                    // subscribers see what this license grants.
                    foreach (Belrabex.Utilities.Licensing.Features feature in Enum.GetValues(typeof(Belrabex.Utilities.Licensing.Features)))
                    {
                        _blackboard.SetValue(new FeatureKey(feature, FeatureAspect.LICENSE), _currentLicense.IsFeatureAvailable(feature));
                    }

                    _blackboard.SetValue(CommonAlvelioData.BlackBoard.NonPolicyKeys.LicenseActivationKeyRead, _currentLicense.ActivationKey);
                }
            }

            return _currentLicense;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseTypes GetLicenseType()
        {
            // Goes through the singleton, not this instance, though both read the same static
            // license.
            return Instance.GetLicense().LicenseType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual RegisterLicenseReturnCode Register(string key, bool autorenewal = false)
        {
            var returncode = RegisterLicenseReturnCode.SUCCESS;

            // Waits at most 5 seconds for another registration to finish and then returns ERROR
            // without touching the license.
            bool acquired = System.Threading.Monitor.TryEnter(LicenseWorker.Licensingsynch, TimeSpan.FromSeconds(5));
            if (!acquired)
            {
                return RegisterLicenseReturnCode.ERROR;
            }

            try
            {

                // The type and LOGANDALERT state before the change are captured from storage, so a
                // change can be detected after the new license is saved.
                LicenseTypes before = CurrentLicense().LicenseType;
                bool hadLogAndAlert = CurrentLicense().IsFeatureAvailable(Belrabex.Utilities.Licensing.Features.LOGANDALERT);

                //Use free version
                if (string.IsNullOrEmpty(key) && RenewLicense(License.AlvelioFree, string.Empty))
                {
                    returncode = RegisterLicenseReturnCode.DOWNGRADE;
                }
                else
                {
                    try
                    {
                        int tries = 0;
                        bool hit = false;
                        // Only timeouts are retried, up to MaxDownloadLicenseTries. Any other
                        // WebException leaves the loop and reaches the outer handler, and hit ends
                        // the loop after the first download that succeeds.
                        while (tries < CommonAlvelioData.MaxDownloadLicenseTries && !hit)
                        {
                            try
                            {
                                tries++;

                                using (var downloader = new Belrabex.Utilities.Extensions.WebDownload(Convert.ToInt32(CommonAlvelioData.LicenseDownloadTimeout.TotalMilliseconds)))
                                {
                                    // The endpoint format takes the current license's API URL, the
                                    // key and the agent id, in that order.
                                    var url = String.Format(CommonAlvelioData.LicenseEndpointString,
                                        GetLicense().ApiUrl, key, _configWorker.AgentId);
                                    DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpUrlsDebugFlag,
                                                                               () =>
                                                                               {
                                                                                   Log.DebugFormat("URL for downloading license [{0}]", url);
                                                                               });

                                    url.DebugDnsInfo();

                                    License license = License.FromString(downloader.DownloadString(
                                       url));

                                    hit = true;

                                    // A saved license gives SUCCESS. If the saved license has
                                    // LOGANDALERT, the code below replaces that with HAS_LA.
                                    if (RenewLicense(license, key))
                                        returncode = RegisterLicenseReturnCode.SUCCESS;

                                    // A user-stats entry is written only when the type or
                                    // log-and-alert availability changed, for example "<type>LA"
                                    // when the feature is present.
                                    if (before != GetLicense().LicenseType || hadLogAndAlert != GetLicense().IsFeatureAvailable(Features.LOGANDALERT))
                                    {
                                        LogWorker.Instance().WriteToLog("License change", Instance.GetLicenseType().ToString() + (GetLicense().IsFeatureAvailable(Belrabex.Utilities.Licensing.Features.LOGANDALERT) ? "LA" : string.Empty), LogCategory.USER_STATS, LogEventType.SCANNER);
                                    }

                                    if (GetLicense().IsFeatureAvailable(Belrabex.Utilities.Licensing.Features.LOGANDALERT))
                                        returncode = RegisterLicenseReturnCode.HAS_LA;
                                }
                            }
                            catch (WebException ex)
                            {
                                if (ex.Status.Equals(WebExceptionStatus.Timeout))
                                {
                                    Log.Info("Connection timeout, re-try sendt");
                                }
                                else
                                {
                                    throw ex;
                                }
                            }

                        }

                    }
                    catch (WebException e)
                    {
                        // The server answers 500 or 400 for a bad key, which maps to INVALID_KEY;
                        // other web failures, including those with no HTTP response, map to
                        // WEB_ERROR.
                        var response = e.Response as HttpWebResponse;
                        if (response != null
                            && (response.StatusCode == HttpStatusCode.InternalServerError
                            || response.StatusCode == HttpStatusCode.BadRequest))
                        {
                            // Key is not valid
                            Log.ErrorFormat("Invalid key provided (reason [{0}])", response.StatusCode);
                            returncode = RegisterLicenseReturnCode.INVALID_KEY;
                            Agent.Core.Logging.LogWorker.Instance().WriteToLog("Invalid license key", string.Empty, Agent.Core.Logging.LogCategory.USER_STATS, Agent.Core.Logging.LogEventType.SCANNER);
                        }
                        else
                        {
                            returncode = RegisterLicenseReturnCode.WEB_ERROR;
                        }

                        Log.Error("Web error", e);
                    }
                    catch (Exception e)
                    {
                        // Any non-web failure, such as a license string that cannot be parsed or a
                        // failed save, becomes ERROR.
                        Log.Error("License registration exception", e);
                        returncode = RegisterLicenseReturnCode.ERROR;
                        Agent.Core.Logging.LogWorker.Instance().WriteToLog("License registration error", string.Empty, Agent.Core.Logging.LogCategory.USER_STATS, Agent.Core.Logging.LogEventType.SCANNER);
                    }
                }

                // Periodic renewals always report AUTO_RENEWAL, whatever the download produced, so
                // they count as success.
                if (autorenewal)
                {
                    returncode = RegisterLicenseReturnCode.AUTO_RENEWAL;
                }

                // We could have loaded from file and we did not on a change
                if (_currentLicense != null)
                {
                    // The result is published on the blackboard only when a license object is
                    // held, because the event data includes its type.
                    LogReturnCode(returncode);
                }

                return returncode;
            }
            finally
            {
                System.Threading.Monitor.Exit(LicenseWorker.Licensingsynch);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogReturnCode(RegisterLicenseReturnCode returncode)
        {
            _blackboard.SetValue(CommonAlvelioData.BlackBoard.EventKeys.LicenseRegistered, new LicenseReturnData() { LicenseType = _currentLicense.LicenseType, ReturnCode = returncode });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public License CurrentLicense()
        {
            // Reads storage on every call rather than the cached field and falls back to the free
            // license when nothing is stored. Because of this, callers never get null.
            License currentLicense = null;
            try
            {
                if (_configWorker.GetLicense() != null)
                    currentLicense = _configWorker.GetLicense();
            }
            catch (Belrabex.Utilities.Storage.LicenseDoesntExistException)
            {
                Log.DebugFormat("No stored license found, using the free license");
            }
            return currentLicense ?? License.AlvelioFree;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool RenewLicense(License lic, string key)
        {
            var currentLicense = CurrentLicense();
            // The key is written onto the passed license before encryption, so the saved license
            // records which key activated it.
            lic.ActivationKey = key;

            bool enableChange = _configWorker.SaveLicense(lic.Encrypt());
            if (enableChange)
            {
                // The in-memory license is replaced only after the save succeeds, so memory and
                // storage hold the same license.
                _currentLicense = lic;
                Log.DebugFormat("License saved: corpid [{0}] type [{1}] api url [{2}] key [{3}]", lic.CorpId, lic.LicenseType, lic.ApiUrl, key);
            }
            else
            {

                Log.ErrorFormat("Failed to save the license");
            }

            if (enableChange)
            { // Set features off the new license
                foreach (Belrabex.Utilities.Licensing.Features feature in Enum.GetValues(typeof(Belrabex.Utilities.Licensing.Features)))
                {
                    _blackboard.SetValue(new FeatureKey(feature, FeatureAspect.LICENSE), _currentLicense.IsFeatureAvailable(feature));
                }

                // The license is dumped when the dump debug flag is set, and also when the license
                // has LOGANDALERT. The second check skips the flag case, so the dump is not
                // written twice.
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.LicenseDumpDebugFlag,
                                           () =>
                                           {
                                               DumpCurrentLicense();
                                           });


                if (_currentLicense.IsFeatureAvailable(Belrabex.Utilities.Licensing.Features.LOGANDALERT) && !DebugFlagsCtrl.IsSet(CommonAlvelioData.Registry.LicenseDumpDebugFlag))
                {
                    DumpCurrentLicense();
                }
            }
            else
            {
                Log.Warn("License found, but failed to save.");
            }

            return enableChange;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DumpCurrentLicense()
        {
            // Features are joined with "]], [" so each one ends up wrapped in double brackets
            // inside the [[...]] of the format.
            Log.DebugFormat("License type [{0}]. key [{1}]. corpid [{2}]. Features [[{3}]] Feature values [[{4}]]",
                  new object[]
                  {
                      _currentLicense.LicenseType, 
                      _currentLicense.ActivationKey, 
                      _currentLicense.CorpId, 
                      string.Join("]], [", _currentLicense.FeatureStrings), 
                      string.Join("]], [", 
                                  Enum.GetValues(typeof(Features)).OfType<Features>().Select(c => c.ToString() + "-" + _currentLicense.IsFeatureAvailable(c)))
                  });
        }
    }
}
