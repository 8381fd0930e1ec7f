// Stand-in for the ARSoft.Tools.Net DNS library: a DNS answer and its records.
using System.Collections.Generic;
using System.Net;

namespace ARSoft.Tools.Net.Dns
{
    /// <summary>
    /// Response codes of a DNS answer (RFC 1035).
    /// </summary>
    public enum ReturnCode
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NxDomain = 3,
        NotImplemented = 4,
        Refused = 5
    }

    /// <summary>
    /// A DNS answer.
    /// </summary>
    public class DnsMessage
    {
        public List<DnsRecordBase> AnswerRecords { get; } = new List<DnsRecordBase>();

        public ReturnCode ReturnCode { get; }
    }

    public abstract class DnsRecordBase
    {
    }

    public class ARecord : DnsRecordBase
    {
        public IPAddress Address { get; }
    }

    public class CNameRecord : DnsRecordBase
    {
        public string CanonicalName { get; }
    }

    public class TxtRecord : DnsRecordBase
    {
        public string TextData { get; }
    }
}
