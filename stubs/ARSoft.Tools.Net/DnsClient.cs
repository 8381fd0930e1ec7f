// Stand-in for the ARSoft.Tools.Net DNS library: a client that asks one DNS server.
using System;
using System.Net;

namespace ARSoft.Tools.Net.Dns
{
    /// <summary>
    /// Asks one DNS server for the A records of a name.
    /// </summary>
    public class DnsClient
    {
        public DnsClient(IPAddress dnsServer, int queryTimeout)
        {
            DnsServer = dnsServer;
            QueryTimeout = queryTimeout;
        }

        private IPAddress DnsServer { get; set; }

        private int QueryTimeout { get; set; }

        /// <summary>
        /// Returns the server's answer, or null when none arrived in time.
        /// </summary>
        public DnsMessage Resolve(string name)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
