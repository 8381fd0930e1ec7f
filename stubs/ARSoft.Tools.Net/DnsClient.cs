// Stand-in for the ARSoft.Tools.Net DNS library: a client that asks one DNS server.
using System;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace ARSoft.Tools.Net.Dns
{
    /// <summary>
    /// Asks one DNS server (port 53) for the A records of a name, through the DnsClient package: one try
    /// over UDP within the query timeout, again over TCP when the answer came back truncated, no cache.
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
        /// Returns the server's answer (also one that reports an error, such as NxDomain), or null when
        /// none arrived in time or the server could not be reached.
        /// </summary>
        public DnsMessage Resolve(string name)
        {
            var options = new LookupClientOptions(new NameServer(DnsServer, 53))
            {
                Timeout = TimeSpan.FromMilliseconds(QueryTimeout),
                UseCache = false,
                Retries = 0,
                UseTcpFallback = true
            };
            var lookup = new LookupClient(options);

            IDnsQueryResponse response;
            try
            {
                response = lookup.Query(name, QueryType.A);
            }
            catch (DnsResponseException)
            {
                return null;
            }

            var message = new DnsMessage((ReturnCode) (int) response.Header.ResponseCode);
            foreach (DnsResourceRecord record in response.Answers)
            {
                message.AnswerRecords.Add(Convert(record));
            }
            return message;
        }

        private static DnsRecordBase Convert(DnsResourceRecord record)
        {
            var a = record as global::DnsClient.Protocol.ARecord;
            if (a != null)
            {
                return new ARecord(a.Address);
            }
            var cname = record as global::DnsClient.Protocol.CNameRecord;
            if (cname != null)
            {
                return new CNameRecord(cname.CanonicalName.Value);
            }
            var txt = record as global::DnsClient.Protocol.TxtRecord;
            if (txt != null)
            {
                return new TxtRecord(string.Concat(txt.Text));
            }
            return new OtherRecord();
        }
    }
}
