namespace Agent.Core.Configuration
{
    /// <summary>
    /// The catalogs fetched from the CDN. Member names are part of the storage key names.
    /// </summary>
    public enum CatalogTypes
    {
        Banker,
        BloomFilter,
        Patches,
        Policy
    }
}
