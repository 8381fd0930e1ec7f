// Stand-in for the maker's utility library: DNS facts of the network adapters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using log4net;

namespace Belrabex.Utilities.DNS
{
    public static class NetworkInterfaceHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(NetworkInterfaceHelper));

        /// <summary>
        /// The adapters whose DNS setting is managed: this machine's adapters that are up, loopback left out.
        /// </summary>
        public static IEnumerable<NetworkInterface> NetworkInterfaces()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                                 && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();
            }
            catch (NetworkInformationException e)
            {
                Logger.Warn("Could not list the network interfaces", e);
                return new List<NetworkInterface>();
            }
        }

        /// <summary>
        /// True when the live adapter uses the secure DNS server.
        /// </summary>
        public static bool HasSecureDnsEnabled(NetworkInterface ni)
        {
            return DnsServerList(ni).Contains(CommonAlvelioData.SecDNS.BindAddress);
        }

        /// <summary>
        /// The adapter's DNS servers in order: the search order of its WMI adapter configuration when that
        /// names any, otherwise the servers the adapter itself reports. Never null.
        /// </summary>
        public static List<IPAddress> DnsServerList(NetworkInterface ni)
        {
            if (ni == null)
            {
                return new List<IPAddress>();
            }
            List<IPAddress> configured = WmiDnsServers(ni.Id);
            if (configured != null && configured.Count > 0)
            {
                return configured;
            }
            try
            {
                return ni.GetIPProperties().DnsAddresses.ToList();
            }
            catch (NetworkInformationException e)
            {
                Logger.Debug("Could not read the DNS servers of " + ni.Id, e);
                return new List<IPAddress>();
            }
        }

        public static string CurrentDnsString(NetworkInterface ni)
        {
            return string.Join(",", DnsServerList(ni));
        }

        /// <summary>
        /// DNSServerSearchOrder of the IP-enabled Win32_NetworkAdapterConfiguration whose SettingID is the
        /// adapter id; null when there is none or it cannot be read.
        /// </summary>
        private static List<IPAddress> WmiDnsServers(string id)
        {
            try
            {
                var networkConfigs = new ManagementClass("Win32_NetworkAdapterConfiguration");
                foreach (ManagementObject item in networkConfigs.GetInstances())
                {
                    object settingId = item["SettingID"];
                    if (settingId == null || !string.Equals(settingId.ToString(), id, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    object enabled = item["IPEnabled"];
                    if (!(enabled is bool) || !(bool) enabled)
                    {
                        return null;
                    }
                    var searchOrder = item["DNSServerSearchOrder"] as string[];
                    return searchOrder == null ? null : RegistryFunctions.RegistryObject2NameServerList(searchOrder);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Could not read the WMI DNS servers of " + id, e);
            }
            return null;
        }
    }
}
