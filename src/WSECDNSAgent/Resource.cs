namespace WSECDNSAgent
{
    /// <summary>
    /// Text resources of the DNS agent.
    /// </summary>
    internal static class Resource
    {
        internal static string SetWmiDnsFailed
        {
            get { return "The DNS settings could not be applied through WMI."; }
        }
    }
}
