// Stand-in for the maker's utility library: proxy settings read from the registry.
using System;

namespace Belrabex.Utilities.Configuration
{
    public class ProxySettings
    {
        public ProxySettings()
        {
            ProxyHost = string.Empty;
            ProxyPort = string.Empty;
            ProxyUsername = string.Empty;
            ProxyPwd = string.Empty;
            ProxyDomain = string.Empty;
            ProxyType = string.Empty;
        }

        public string ProxyHost { get; set; }

        public string ProxyPort { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPwd { get; set; }

        public string ProxyDomain { get; set; }

        public string ProxyType { get; set; }

        public DateTime CreateDate { get; set; }
    }
}
