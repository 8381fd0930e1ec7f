// Stand-in for the maker's utility library: the agent's constants and settings.
using System;
using System.IO;
using System.Net;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Licensing;

namespace Belrabex.Utilities
{
    /// <summary>
    /// Paths, URLs, intervals and blackboard keys. A setting that names a place reads its environment
    /// variable first (AGENT_DATA_DIR, AGENT_API_URL, AGENT_CDN_URL, AGENT_SECDNS_BIND), else a plain default.
    /// </summary>
    public static class CommonAlvelioData
    {
        private const string WebRoot = "http://127.0.0.1:8380/web/";

        private static string Setting(string variable, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        public static string AlvelioCommonDataDirectory
        {
            get
            {
                return Setting("AGENT_DATA_DIR",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Agent"));
            }
        }

        public static string ApiUrl
        {
            get { return Setting("AGENT_API_URL", "http://127.0.0.1:8380/api/"); }
        }

        public static string CdnUrl
        {
            get { return Setting("AGENT_CDN_URL", "http://127.0.0.1:8380/cdn/"); }
        }

        /// <summary>
        /// The prefix that makes the log database path (SqlLiteLogsDat) a connection string.
        /// </summary>
        public static string DataPath
        {
            get { return "Data Source="; }
        }

        public static string SqlLiteLogsDat
        {
            get { return Path.Combine(AlvelioCommonDataDirectory, "logs.dat"); }
        }

        public static string SqlLiteConfigDat
        {
            get { return Path.Combine(AlvelioCommonDataDirectory, "config.dat"); }
        }

        public static string CommonDataBankersXml
        {
            get { return "bankers.xml.enc"; }
        }

        public static string CommonDataPatchesXml
        {
            get { return "patches.xml.enc"; }
        }

        public static string BloomFilterName
        {
            get { return "bloomfilter.bin"; }
        }

        public static string PolicyFileName
        {
            get { return "policy.xml.enc"; }
        }

        public static string BloomFilterPath
        {
            get { return Path.Combine(AlvelioCommonDataDirectory, BloomFilterName); }
        }

        public static string PolicyPath
        {
            get { return Path.Combine(AlvelioCommonDataDirectory, PolicyFileName); }
        }

        public static string FeedBackUrl
        {
            get { return WebRoot + "{0}/feedback"; }
        }

        public static string SupportUrl
        {
            get { return WebRoot + "{0}/support"; }
        }

        public static string FAQUrl
        {
            get { return WebRoot + "{0}/faq"; }
        }

        public static string ManualUrl
        {
            get { return WebRoot + "{0}/manual"; }
        }

        public static string ReleaseNotesUrl
        {
            get { return WebRoot + "{0}/releasenotes"; }
        }

        public static string AlvelioUrl
        {
            get { return WebRoot + "{0}/"; }
        }

        public static string AlvelioFeaturesUrl
        {
            get { return WebRoot + "{0}/features"; }
        }

        /// <summary>{0} the licence's API URL, {1} the activation key, {2} the agent id.</summary>
        public static string LicenseEndpointString
        {
            get { return "{0}license?key={1}&agentid={2}"; }
        }

        public static TimeSpan LicenseDownloadTimeout
        {
            get { return TimeSpan.FromSeconds(30); }
        }

        public static int MaxDownloadLicenseTries
        {
            get { return 3; }
        }

        public static int ForwardBatchSize
        {
            get { return 50; }
        }

        public static int ForwardQueueSize
        {
            get { return 1000; }
        }

        public static TimeSpan PatchingHistoryStaleTimeout
        {
            get { return TimeSpan.FromDays(7); }
        }

        public static int PatchingTrialLimit
        {
            get { return 3; }
        }

        public static class License
        {
            public static TimeSpan LicenseMonitoringRenewInterval
            {
                get { return TimeSpan.FromHours(24); }
            }
        }

        /// <summary>
        /// Names of the debug flags.
        /// </summary>
        public static class Registry
        {
            public const string ClientDnsResolveDebugFlag = "ClientDnsResolve";
            public const string DumpMatcherInformation = "DumpMatcherInformation";
            public const string DumpUrlsDebugFlag = "DumpUrls";
            public const string LicenseDumpDebugFlag = "LicenseDump";
            public const string TimingDebugKey = "Timing";
        }

        public static class SecDNS
        {
            public static IPAddress BindAddress
            {
                get { return IPAddress.Parse(Setting("AGENT_SECDNS_BIND", "127.0.0.2")); }
            }

            public static readonly TimeSpan ConfigCheckInterval = TimeSpan.FromMinutes(1);
            public static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromMinutes(1);
            public static readonly TimeSpan ConnectionRecheckInterval = TimeSpan.FromSeconds(10);
            public const string TcpLinkage = @"SYSTEM\CurrentControlSet\Services\Tcpip\Linkage";
            public const string Parameters = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
            public const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
            public const string CachedStorage = @"SOFTWARE\Belrabex\Agent\SecDNS\Backup";
            public const string IsDhcpField = "EnableDHCP";
            public const string LastUpdatedField = "LastUpdated";
            public const string NameServersField = "NameServer";
            public const string SuffixField = "Domain";
            public const string TCPIP_PREFIX = @"\Device\Tcpip_";
            public const string TestDnsHostname = "localhost";
        }

        public static class BlackBoard
        {
            public static class PolicyKeys
            {
                public static readonly StringKey Exceptions = new PolicyKey("Exceptions", new Policy.ExceptionList());
                public static readonly StringKey MalwareDetectionFeature = new PolicyKey("MalwareDetectionFeature", true, Features.MalwareDetection);
                public static readonly StringKey MalwareTrafficDetection = new PolicyKey("MalwareTrafficDetection", true, Features.MalwareTrafficDetection);
                public static readonly StringKey SecDNSFeature = new PolicyKey("SecDNSFeature", true, Features.SecDNS);
                public static readonly StringKey ScanningFeature = new PolicyKey("ScanningFeature", true, Features.Scanning);
                public static readonly StringKey PatchingFeature = new PolicyKey("PatchingFeature", true, Features.Patching);
                public static readonly StringKey ForwardingFeature = new PolicyKey("ForwardingFeature", true, Features.LOGANDALERT);
                public static readonly StringKey BetaFeature = new PolicyKey("BetaFeature", false, Features.Beta);
                public static readonly StringKey Language = new PolicyKey("Language", "en-US");
                public static readonly StringKey UpdateInterval = new PolicyKey("UpdateInterval", TimeSpan.FromHours(1));
                public static readonly StringKey UpdateErrorRetryInterval = new PolicyKey("UpdateErrorRetryInterval", TimeSpan.FromMilliseconds(900000));
                public static readonly StringKey ScanInterval = new PolicyKey("ScanInterval", TimeSpan.FromHours(4));
                public static readonly StringKey PingRescheduleInterval = new PolicyKey("PingRescheduleInterval", TimeSpan.FromMinutes(5));
                public static readonly StringKey PingForwardingInterval = new PolicyKey("PingForwardingInterval", TimeSpan.FromHours(1));
                public static readonly StringKey DebugFlagsCheckInterval = new PolicyKey("DebugFlagsCheckInterval", TimeSpan.FromMinutes(10));
                public static readonly StringKey RefreshGroupMembershipInterval = new PolicyKey("RefreshGroupMembershipInterval", TimeSpan.FromHours(1));
                public static readonly StringKey SecDnsDownCountMax = new PolicyKey("SecDnsDownCountMax", 5);
                public static readonly StringKey ProxyHost = new PolicyKey("ProxyHost", string.Empty);
                public static readonly StringKey ProxyPort = new PolicyKey("ProxyPort", 0);
                public static readonly StringKey ProxyUserName = new PolicyKey("ProxyUserName", string.Empty);
                public static readonly StringKey ProxyPwd = new PolicyKey("ProxyPwd", string.Empty);
                public static readonly StringKey ProxyDomain = new PolicyKey("ProxyDomain", string.Empty);
                public static readonly StringKey ProxyType = new PolicyKey("ProxyType", string.Empty);
            }

            public static class NonPolicyKeys
            {
                public static readonly StringKey AgentID = new StringKey("AgentID");
                public static readonly StringKey LicenseActivationKey = new StringKey("LicenseActivationKey");
                public static readonly StringKey LicenseActivationKeyRead = new StringKey("LicenseActivationKeyRead");
            }

            public static class EventKeys
            {
                public static readonly StringKey LicenseRegistered = new StringKey("LicenseRegistered");
                public static readonly StringKey FundamentalSoftwareUpdate = new StringKey("FundamentalSoftwareUpdate");
                public static readonly StringKey SecDNSInterfaceOverridden = new StringKey("SecDNSInterfaceOverridden");
                public static readonly StringKey SecDNSProblemsEvent = new StringKey("SecDNSProblemsEvent");
                public static readonly StringKey SecDNSRunning = new StringKey("SecDNSRunning");
                public static readonly StringKey SecDNSRunningButOverridden = new StringKey("SecDNSRunningButOverridden");
            }
        }
    }
}
