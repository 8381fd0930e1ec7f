// Stand-in for the maker's utility library: the licensed features.
namespace Belrabex.Utilities.Licensing
{
    public enum Features
    {
        BloomFilter,
        CID,
        LOGANDALERT,
        MalwareDetection,
        MalwareTrafficDetection,
        SecDNS,
        Scanning,
        Patching,
        Beta
    }
}
