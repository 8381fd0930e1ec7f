// Stand-in for the maker's utility library: the DNS servers and suffix in effect.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Belrabex.Utilities.DNS
{
    /// <summary>
    /// DNS servers and DNS suffix of an adapter. Two are equal when servers (in order) and suffix are equal.
    /// </summary>
    public class DnsClientInfoBase
    {
        public DnsClientInfoBase(List<IPAddress> dnsServers, string suffix)
        {
            DNSServers = dnsServers ?? new List<IPAddress>();
            Suffix = suffix;
        }

        public List<IPAddress> DNSServers { get; }

        public string Suffix { get; }

        public override bool Equals(object obj)
        {
            var other = obj as DnsClientInfoBase;
            return other != null && other.Suffix == Suffix && other.DNSServers.SequenceEqual(DNSServers);
        }

        public override int GetHashCode()
        {
            int hash = Suffix == null ? 0 : Suffix.GetHashCode();
            foreach (var server in DNSServers)
            {
                hash = hash * 31 + (server == null ? 0 : server.GetHashCode());
            }
            return hash;
        }

        public override string ToString()
        {
            return "DNS servers [" + string.Join(", ", DNSServers) + "] suffix '" + Suffix + "'";
        }
    }
}
