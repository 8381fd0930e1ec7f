// Stand-in for the maker's utility library: names of the agent settings kept in the registry.
namespace Belrabex.Utilities.Configuration
{
    /// <summary>
    /// Setting names; each member's name is the registry value name it is stored under.
    /// </summary>
    public enum Keys
    {
        AgentID,
        AgentExceptions,
        BetaFeature,
        CommonLanguage,
        DNSServers,
        DebugFlagsCheckInterval,
        ForwardingFeature,
        MalwareDetectionFeature,
        MalwareTrafficDetection,
        PatchingFeature,
        PingForwardingInterval,
        PingRescheduleInterval,
        ProxyDomain,
        ProxyHost,
        ProxyPort,
        ProxyPwd,
        ProxyType,
        ProxyUserName,
        ScanAndScanFrequency,
        ScanningFeature,
        SecDNSFeature,
        UPDATECHECKINTERVAL,
        UpdateAndScanFrequency,
        UpdateErrorRetryTimeSpam,
        // Catalog ETags and checksums, spelled <catalog type> + "checksumkey" / "etagkey".
        Bankerchecksumkey,
        Bankeretagkey,
        BloomFilterchecksumkey,
        BloomFilteretagkey,
        Patcheschecksumkey,
        Patchesetagkey,
        Policychecksumkey,
        Policyetagkey
    }
}
