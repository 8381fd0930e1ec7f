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
        internal DnsMessage(ReturnCode returnCode)
        {
            ReturnCode = returnCode;
        }

        public List<DnsRecordBase> AnswerRecords { get; } = new List<DnsRecordBase>();

        public ReturnCode ReturnCode { get; }
    }

    public abstract class DnsRecordBase
    {
    }

    public class ARecord : DnsRecordBase
    {
        internal ARecord(IPAddress address)
        {
            Address = address;
        }

        public IPAddress Address { get; }
    }

    /// <summary>
    /// An alias; the canonical name is written with its final dot ("host.example.").
    /// </summary>
    public class CNameRecord : DnsRecordBase
    {
        internal CNameRecord(string canonicalName)
        {
            CanonicalName = canonicalName;
        }

        public string CanonicalName { get; }
    }

    /// <summary>
    /// A text record; its strings joined without separator.
    /// </summary>
    public class TxtRecord : DnsRecordBase
    {
        internal TxtRecord(string textData)
        {
            TextData = textData;
        }

        public string TextData { get; }
    }

    /// <summary>
    /// An answer record of another type.
    /// </summary>
    internal class OtherRecord : DnsRecordBase
    {
    }
}
