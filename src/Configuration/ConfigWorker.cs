/*
 * Stores the agent's settings in registry storage, encrypting most values, and mirrors them into
 * the blackboard policy system. The constructor resolves its dependencies, makes sure an agent id
 * exists, re-saves older plain boolean values in encrypted form, and then Initialize loads each
 * stored value into its policy as the user value. Initialize also subscribes so that later
 * user-value changes are written back to storage and copied to the policy's default aspect. Proxy
 * policies collect into a dictionary and, once complete, replace the process-wide default web
 * proxy. The language policy sets the culture used to build localized URLs and the encrypted
 * feedback token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Configuration;
using Belrabex.Utilities.Configuration.DebugFlags;
using Belrabex.Utilities.Licensing;
using Belrabex.Utilities.Policy;
using Belrabex.Utilities.Storage;
using log4net;
using NonPolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.NonPolicyKeys;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;

namespace Agent.Core.Configuration
{
    public class ConfigWorker : IConfigWorker
    {
        #region Singleton

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static object lockvar = new object();
        public OnExceptionsChanged ExceptionsChanged;
        private readonly SecurityUtility _security;
        /// <summary>
        /// Static, so every ConfigWorker shares one cached license; it is filled lazily by
        /// GetLicense and cleared by SaveLicense.
        /// </summary>
        private static License _license;
        private readonly ConfigurationRegistryStorage _configurationRegistryStorage;
        private readonly ILicenseRegistryStorage _licenseRegistryStorage;
        private static ConfigWorker _instance;
        private readonly IBlackBoardBackend _bb;

        /// <summary>
        /// Set only by the blackboard subscription in Initialize; it stays null until that key is
        /// published, and it is sent in the encrypted token.
        /// </summary>
        private string _licenseActivationKey;
        /// <summary>
        /// Stays Bronze until a LicenseRegistered event reports the real license type.
        /// </summary>
        private LicenseTypes _licenseType = LicenseTypes.Bronze;
        private RegistryStorage _registryStorage;
        public OnSettingsChanged SettingsChanged;
        private PolicyWrapper _policies;
        /// <summary>
        /// Keyed by proxy policy key and filled by the SetupProxySubscription handlers;
        /// IsReadyToUpdateProxySettings expects all six keys to be present before a proxy is built.
        /// </summary>
        private Dictionary<StringKey, object> _proxySettings = new Dictionary<StringKey, object>();
        /// <summary>
        /// Null until the language policy raises its first change; each URL getter and the token
        /// read it.
        /// </summary>
        private String _sLanguageStr;

        /// <summary>
        /// Interval between update checks, in milliseconds, used when none is stored.
        /// </summary>
        public const string DefaultUpdateCheckInterval = "3600000";

        /// <summary>
        /// The first read builds the instance and then calls UpdateProxySettings so that proxy
        /// values gathered during construction take effect; later reads return the same object. The
        /// public constructors can still create separate instances.
        /// </summary>
        public static ConfigWorker Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_instance == null)
                {
                    _instance = new ConfigWorker();
                    _instance.UpdateProxySettings();
                }

                return _instance;
            }
        }
        #endregion

        #region Getter & Setter Operations for the License

        [MethodImpl(MethodImplOptions.NoInlining)]
        public License GetLicense()
        {
            // A null result from storage is cached as null, so the next call queries storage
            // again.
            return _license ?? (_license = _licenseRegistryStorage.GetLicense());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SaveLicense(EncryptedLicense license)
        {
            bool result = _licenseRegistryStorage.SaveLicense(license);
            // The cache is cleared whether or not the save succeeded, so the next GetLicense
            // reloads from storage.
            _license = null;
            return result;
        }

        #endregion

        #region Constructor and Supporting Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigWorker()
            : this(null, null, null, null, null)
        {
        }

        /// <summary>
        /// Any argument left null falls back to the shared instance of that dependency.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigWorker(RegistryStorage registryStorage = null,
            ILicenseRegistryStorage licenseRegistryStorage = null, SecurityUtility securityUtility = null,
            ConfigurationRegistryStorage configurationRegistryStorage = null, IBlackBoardBackend blackBoard = null)
        {
            _registryStorage = registryStorage ?? RegistryStorage.Instance();
            _licenseRegistryStorage = licenseRegistryStorage ?? LicenseRegistryStorage.Instance();

            _security = securityUtility ?? SecurityUtility.CreateSecurityUtilityObject();

            _configurationRegistryStorage = configurationRegistryStorage ?? ConfigurationRegistryStorage.Instance();
            _bb = blackBoard ?? BlackBoard.Instance;

            // Making sure that AgentId is initialized early!
            var init = AgentId;

            // Porting must run before Initialize, because Process reads these keys decrypted and
            // would otherwise get an empty string for a value still stored in plain text.
            PortOldEncryptedSettings();
            Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PortOldEncryptedSettings()
        {
            // Only these six keys are checked for older unencrypted values.
            Keys[] encryptedkeys = new[]
                                       {
                                           Keys.SecDNSFeature,
                                           Keys.MalwareDetectionFeature,
                                           Keys.ScanningFeature,
                                           Keys.PatchingFeature,
                                           Keys.DNSServers,
                                           Keys.MalwareTrafficDetection
                                       };

            foreach (Keys key in encryptedkeys)
            {
                try
                {
                    string oldvalue = GetValue(key, false);

                    bool val;
                    if (Boolean.TryParse(oldvalue, out val))
                    {
                        logger.DebugFormat("Porting old plaintern settings '{0}' '{1}'", key, oldvalue);
                        SetValue(key, val.ToString(), true);
                    }
                }
                catch (Exception e)
                {
                    // A failure on one key is logged, and the loop continues with the remaining
                    // keys.
                    logger.Warn("GetValue - Error catched while trying to Port a setting, this may be due to new/edited key for encryption: " + key, e);
                }
            }
        }

        /// <summary>
        /// Links one policy to one registry key. A non-empty stored value is converted and
        /// committed as the policy's user value. The subscription is then registered, so each later
        /// user-value change is saved back through pol.GetString and also copied to the default
        /// aspect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Process<T>(StringKey polkey, Keys regkey, bool encrypt)
        {
            IPolicySettingAdmin<T> pol = _policies.Get<T>(polkey) as IPolicySettingAdmin<T>;

            string val = GetValue(regkey, encrypt);

            // An empty value, which includes one that GetValue could not read or decrypt, leaves
            // the policy untouched.
            if (!string.IsNullOrEmpty(val))
            {
                try
                {
                    if (typeof (T) == typeof (ExceptionList))
                    {
                        // Exception lists are stored comma-joined, so "a,b" becomes the entries
                        // "a" and "b" before conversion.
                        T polValue = pol.Convert(val.Split(',').ToArray());
                        pol.SetUserValue(polValue);
                    }
                    else
                    {
                        T polValue = pol.Convert(val);
                        pol.SetUserValue(polValue);
                    }

                    pol.Commit();
                }
                catch (InvalidCastException)
                {
                    // Only InvalidCastException is caught here; any other conversion error
                    // propagates out of Initialize and therefore out of the constructor.
                    logger.WarnFormat("Value for {0} stored in registry {1} is of invalid type", polkey.ToString(),
                        val);
                }
            }

            _bb.Subscribe(polkey.PolicyAspect(PolicyAspect.User), (ChangeType ct, T old, T nval) =>
                                                                      {
                                                                          SetValue(regkey, pol.GetString(nval),
                                                                              encrypt);
                                                                          _bb.SetValue(
                                                                              polkey.PolicyAspect(PolicyAspect.Default),
                                                                              nval);
                                                                      });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Initialize()
        {
            // These two subscriptions only cache values for GetEncryptedToken.
            _bb.Subscribe(NonPolicyKeys.LicenseActivationKeyRead,
                          (ChangeType ct, string old, string val) => { _licenseActivationKey = val; });

            _bb.Subscribe(CommonAlvelioData.BlackBoard.EventKeys.LicenseRegistered,
                          (ChangeType ct, LicenseReturnData old, LicenseReturnData data) =>
                              { _licenseType = data.LicenseType; });

            // Seeds the blackboard agent id from storage, then saves any id later published there
            // back to storage, encrypted.
            _bb.SeedAndSubscribe(NonPolicyKeys.AgentID, AgentId,
                                 (ChangeType ct, string old, string val) => SetValue(Keys.AgentID, val, true));

            // _policies must exist before any Process or SetupProxySubscription call, because they
            // all look their policies up through it.
            _policies = new PolicyWrapper(_bb);

            // Every setting is stored encrypted; each call pairs a policy key with its registry
            // key and expected value type.
            Process<ExceptionList>(PolicyKeys.Exceptions, Keys.AgentExceptions, true);
            Process<bool>(PolicyKeys.MalwareDetectionFeature, Keys.MalwareDetectionFeature, true);
            Process<bool>(PolicyKeys.MalwareTrafficDetection, Keys.MalwareTrafficDetection, true);
            Process<bool>(PolicyKeys.SecDNSFeature, Keys.SecDNSFeature, true);
            Process<bool>(PolicyKeys.ScanningFeature, Keys.ScanningFeature, true);
            Process<string>(PolicyKeys.Language, Keys.CommonLanguage, true);
            Process<TimeSpan>(PolicyKeys.UpdateInterval, Keys.UpdateAndScanFrequency, true);
            Process<TimeSpan>(PolicyKeys.UpdateErrorRetryInterval, Keys.UpdateErrorRetryTimeSpam, true);
            Process<TimeSpan>(PolicyKeys.ScanInterval, Keys.ScanAndScanFrequency, true);
            Process<TimeSpan>(PolicyKeys.PingRescheduleInterval, Keys.PingRescheduleInterval, true);
            Process<TimeSpan>(PolicyKeys.DebugFlagsCheckInterval, Keys.DebugFlagsCheckInterval, true);
            Process<TimeSpan>(PolicyKeys.PingForwardingInterval, Keys.PingForwardingInterval, true);
            Process<bool>(PolicyKeys.ForwardingFeature, Keys.ForwardingFeature, true);
            Process<bool>(PolicyKeys.PatchingFeature, Keys.PatchingFeature, true);
            Process<bool>(PolicyKeys.BetaFeature, Keys.BetaFeature, true);
            Process<int>(PolicyKeys.ProxyPort, Keys.ProxyPort, true);
            Process<string>(PolicyKeys.ProxyHost, Keys.ProxyHost, true);
            Process<string>(PolicyKeys.ProxyUserName, Keys.ProxyUserName, true);
            Process<string>(PolicyKeys.ProxyPwd, Keys.ProxyPwd, true);
            Process<string>(PolicyKeys.ProxyDomain, Keys.ProxyDomain, true);
            Process<string>(PolicyKeys.ProxyType, Keys.ProxyType, true);

            // Each of the six proxy policies records its value in _proxySettings on change, which
            // makes up the count IsReadyToUpdateProxySettings checks.
            SetupProxySubscription<string>(PolicyKeys.ProxyUserName);
            SetupProxySubscription<string>(PolicyKeys.ProxyPwd);
            SetupProxySubscription<string>(PolicyKeys.ProxyHost);
            SetupProxySubscription<string>(PolicyKeys.ProxyDomain);
            SetupProxySubscription<int>(PolicyKeys.ProxyPort);
            SetupProxySubscription<string>(PolicyKeys.ProxyType);


            //Subscribe to the policy
            IPolicySetting<string> lang = _policies.Get<string>(PolicyKeys.Language);
            // Until this handler runs, _sLanguageStr stays null.
            lang.Subscribe(Language_OnChange);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupProxySubscription<T>(StringKey proxykey)
        {
            IPolicySetting<T> prop = _policies.Get<T>(proxykey);
            prop.Subscribe((sender, pol) =>
                               {
                                   _proxySettings[proxykey] = pol.PolicySetting.GetValue();
                                   UpdateProxySettings();
                               });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string TryProxy(string host, int port)
        {
            bool tryDefaultCredentials = ProxyUtilities.TryDefaultCredentials(host, port);
            logger.Debug("Trying to reach webserver using proxy, using " +
                         (tryDefaultCredentials ? "default" : "direct") + " credentials");

            if (tryDefaultCredentials)
            {
                var webproxy = new System.Net.WebProxy(host, port);
                webproxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                System.Net.WebRequest.DefaultWebProxy = webproxy;
                logger.Debug("Using default credentials for proxy");
                return "Default";
            }

            bool tryDirectCredentials = ProxyUtilities.UseDirectCredentials();
            if (!tryDirectCredentials)
            {
                logger.Debug("Using no credentials for proxy");
                System.Net.WebRequest.DefaultWebProxy = null;
                return "None";
            }
            logger.Debug("Using direct credentials for proxy");
            return "Direct";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetValue(Keys key, bool encrypted)
        {
            try
            {
                if (encrypted)
                {
                    string storedValue = _configurationRegistryStorage.GetValue(key);
                    return !string.IsNullOrWhiteSpace(storedValue)
                               ? _security.DecryptString(storedValue)
                               : string.Empty;
                }

                return _configurationRegistryStorage.GetValue(key);
            }
            catch (Exception e)
            {
                logger.DebugFormat("GetValue - Key not found or exception, when trying to read key: {0} Encrypted: {1}",key, encrypted);
                logger.Debug("GetValue - Exception thrown on reading value", e);
                return "";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetValue(Keys key, string value, bool encrypted)
        {
            try
            {
                return encrypted
               ? _configurationRegistryStorage.SaveValue(key, _security.EncryptString(value))
               : _configurationRegistryStorage.SaveValue(key, value);
            }
            catch
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateProxySettings()
        {
            // If the settings are incomplete, nothing changes and any previously set default proxy
            // stays in place.
            if (IsReadyToUpdateProxySettings())
            {
                // The port is unboxed as an int, so the stored port value must be a boxed int. The
                // domain is cast rather than converted with ToString, which lets a null domain
                // through.
                var proxy = new System.Net.WebProxy(_proxySettings[PolicyKeys.ProxyHost].ToString(),
                                                    (int) _proxySettings[PolicyKeys.ProxyPort]);
                proxy.Credentials = new System.Net.NetworkCredential(_proxySettings[PolicyKeys.ProxyUserName].ToString(), _proxySettings[PolicyKeys.ProxyPwd].ToString(), (string) _proxySettings[PolicyKeys.ProxyDomain]);
                System.Net.WebRequest.DefaultWebProxy = proxy;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsReadyToUpdateProxySettings()
        {
            return _proxySettings.Count == 6 &&
                   _proxySettings[PolicyKeys.ProxyHost] != null &&
                   (int) _proxySettings[PolicyKeys.ProxyPort] != 0 && //not 0
                   !(String.IsNullOrEmpty((string) _proxySettings[PolicyKeys.ProxyUserName])) &&
                   !(String.IsNullOrEmpty((string) _proxySettings[PolicyKeys.ProxyPwd]));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFeedBackUrl()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                Compression.Ziptraces();

                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => logger.DebugFormat("GetFeedBackUrl - Ziptrace Execution time: {0}", stopwatch.Elapsed));
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => logger.DebugFormat("GetFeedBackUrl - Debug Execution time: {0}", stopwatch.Elapsed));

                string cultureToUse = "en";
                try
                {
                    // Reduces a culture name to its two-letter language, for example "da-DK" to
                    // "da".
                    cultureToUse = CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName;
                }
                catch (Exception e)
                {
                    logger.Warn("GetFeedBackUrl - Error catched while trying to convert to two letter ISO language name", e);
                    cultureToUse = "en";
                }


                return string.Format(CommonAlvelioData.FeedBackUrl, cultureToUse) +
                       "?m=" + GetEncryptedToken();
            }
            catch (Exception e)
            {
                logger.Debug("GetFeedBackUrl - Error occurred while creating the URL", e);
                return string.Format(CommonAlvelioData.FeedBackUrl, "en");
            }
            finally
            {
                stopwatch.Stop();
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => logger.DebugFormat("GetFeedBackUrl - Execution time: {0}", stopwatch.Elapsed));
            }
        }

        public string AgentId
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The id is read decrypted. The raw-value check below is what tells a missing id
                // apart from one that exists but failed to decrypt.
                var agentId = GetValue(Keys.AgentID, true);
                // A missing id gets a new GUID, which is saved immediately so later reads return
                // the same value. A stored id that could not be read is kept.
                if (String.IsNullOrEmpty(agentId) && String.IsNullOrEmpty(GetValue(Keys.AgentID, false)))
                {
                    agentId = Guid.NewGuid().ToString();
                    SetValue(Keys.AgentID, agentId, true);
                }

                return agentId;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { SetValue(Keys.AgentID, value, true); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSupportUrl()
        {
            return String.Format(CommonAlvelioData.SupportUrl, CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFaqUrl()
        {
            return String.Format(CommonAlvelioData.FAQUrl, CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetManualUrl()
        {
            return String.Format(CommonAlvelioData.ManualUrl, CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetReleaseNotesUrl()
        {
            return String.Format(CommonAlvelioData.ReleaseNotesUrl, CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetAlvelioUrl()
        {
            return String.Format(CommonAlvelioData.AlvelioUrl, CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Returns the Features URL matching the system culture, or the default one if the specified language version does not exist
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetAlvelioFeaturesUrl()
        {
            // Only these languages have their own features page. For example, "sv-SE" gives "sv"
            // and uses the Swedish page, while "de-DE" gives "de" and falls back to "x-default".
            var supportedlanguages = new List<string>{"en", "da", "sv"};

            var language = CultureInfo.GetCultureInfo(_sLanguageStr).TwoLetterISOLanguageName;
            return supportedlanguages.Contains(language)
                       ? String.Format(CommonAlvelioData.AlvelioFeaturesUrl, CultureInfo.GetCultureInfo(language).TwoLetterISOLanguageName)
                       : String.Format(CommonAlvelioData.AlvelioFeaturesUrl, "x-default");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetEncryptedToken()
        {
            var os = new OSInfo();
            string stringtoencrypt = string.Format(
                "language={0}&AgentID={1}&version={2}&dir={3}&Base={4}&ServicePack={5}&Arch={6}&LicenseType={7}" +
                "&lsaf={8}",
                HttpUtility.UrlEncode(_sLanguageStr),
                HttpUtility.UrlEncode(AgentId), HttpUtility.UrlEncode(new AgentInfo().Version),
                HttpUtility.UrlEncode(CommonAlvelioData.AlvelioCommonDataDirectory + Path.DirectorySeparatorChar),
                HttpUtility.UrlEncode(os.Base), HttpUtility.UrlEncode(os.ServicePack),
                HttpUtility.UrlEncode(os.Arch), HttpUtility.UrlEncode(_licenseType.ToString()),
                HttpUtility.UrlEncode(_licenseActivationKey)
                );

            return _security.EncryptString(stringtoencrypt);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Language_OnChange(object sender, PolicyChangedEventArgs<string> val)
        {
            _sLanguageStr = val.PolicySetting.GetValue();
        }

        #endregion
    }
}
