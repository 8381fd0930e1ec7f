// Stand-in for the WMI host (System.Management): network adapter configurations of this machine.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    /// <summary>
    /// An instance of Win32_NetworkAdapterConfiguration: one per network adapter of this machine (loopback
    /// left out), with IPEnabled (bool: the adapter is up), SettingID (the adapter's NetworkInterface.Id),
    /// Description and DNSServerSearchOrder (string[] of IPv4 addresses, null when there is none). The
    /// method SetDNSServerSearchOrder keeps the order in this stand-in's own store, per SettingID and for
    /// the life of the process, and never changes this machine's settings; DNSServerSearchOrder reads that
    /// order where one is kept, otherwise the adapter's own DNS servers. A null or empty order means DHCP:
    /// the kept order is dropped.
    /// </summary>
    internal sealed class NetworkAdapterConfiguration : ManagementObject
    {
        internal const string ClassName = "Win32_NetworkAdapterConfiguration";

        private const string SetDnsMethod = "SetDNSServerSearchOrder";
        private const string DnsProperty = "DNSServerSearchOrder";

        // Return values of SetDNSServerSearchOrder, as WMI gives them.
        private const uint Success = 0;
        private const uint InvalidIPAddress = 70;
        private const uint IPNotEnabled = 84;

        private static readonly Dictionary<string, string[]> StoredOrders =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        private NetworkAdapterConfiguration(NetworkInterface adapter)
        {
            Properties.Add("IPEnabled", adapter.OperationalStatus == OperationalStatus.Up);
            Properties.Add("SettingID", adapter.Id);
            Properties.Add("Description", adapter.Description);
            Properties.Add(DnsProperty, DnsServerSearchOrder(adapter));
        }

        internal static List<ManagementBaseObject> Instances()
        {
            var instances = new List<ManagementBaseObject>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    instances.Add(new NetworkAdapterConfiguration(adapter));
                }
            }
            return instances;
        }

        internal override ManagementBaseObject MethodParameters(string methodName)
        {
            if (!SetDnsMethod.Equals(methodName, StringComparison.OrdinalIgnoreCase))
            {
                return base.MethodParameters(methodName);
            }
            var parameters = new ManagementBaseObject();
            parameters.Properties.Add(DnsProperty, null);
            return parameters;
        }

        /// <summary>
        /// SetDNSServerSearchOrder: ReturnValue (uint) 0 when kept, 84 when the adapter is not enabled,
        /// 70 when an entry is no IPv4 address. The in-parameter must be a string[] or null.
        /// </summary>
        internal override ManagementBaseObject Invoke(string methodName, ManagementBaseObject inParameters)
        {
            if (!SetDnsMethod.Equals(methodName, StringComparison.OrdinalIgnoreCase))
            {
                return base.Invoke(methodName, inParameters);
            }

            object value = inParameters == null ? null : inParameters[DnsProperty];
            string[] order = value as string[];
            if (value != null && order == null)
            {
                throw new ArgumentException("Type mismatch: " + DnsProperty + " must be a string[].", "inParameters");
            }

            uint returnValue;
            IPAddress address;
            if (!(bool) this["IPEnabled"])
            {
                returnValue = IPNotEnabled;
            }
            else if (order != null && order.Any(s => !IPAddress.TryParse(s, out address)
                                                     || address.AddressFamily != AddressFamily.InterNetwork))
            {
                returnValue = InvalidIPAddress;
            }
            else
            {
                string settingId = (string) this["SettingID"];
                lock (StoredOrders)
                {
                    if (order == null || order.Length == 0)
                    {
                        StoredOrders.Remove(settingId);
                    }
                    else
                    {
                        StoredOrders[settingId] = (string[]) order.Clone();
                    }
                }
                returnValue = Success;
            }

            var result = new ManagementBaseObject();
            result.Properties.Add("ReturnValue", returnValue);
            return result;
        }

        private static string[] DnsServerSearchOrder(NetworkInterface adapter)
        {
            lock (StoredOrders)
            {
                string[] stored;
                if (StoredOrders.TryGetValue(adapter.Id, out stored))
                {
                    return (string[]) stored.Clone();
                }
            }

            string[] current;
            try
            {
                current = adapter.GetIPProperties().DnsAddresses
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString())
                    .ToArray();
            }
            catch (NetworkInformationException)
            {
                current = new string[0];
            }
            return current.Length == 0 ? null : current;
        }
    }
}
