// Stand-in for the maker's utility library: DNS facts of the network adapters.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Belrabex.Utilities.DNS
{
    public static class NetworkInterfaceHelper
    {
        /// <summary>
        /// The adapters whose DNS setting is managed.
        /// </summary>
        public static IEnumerable<NetworkInterface> NetworkInterfaces()
        {
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// True when the live adapter uses the secure DNS server.
        /// </summary>
        public static bool HasSecureDnsEnabled(NetworkInterface ni)
        {
            throw new NotImplementedException("issue 7");
        }

        public static List<IPAddress> DnsServerList(NetworkInterface ni)
        {
            throw new NotImplementedException("issue 7");
        }

        public static string CurrentDnsString(NetworkInterface ni)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
