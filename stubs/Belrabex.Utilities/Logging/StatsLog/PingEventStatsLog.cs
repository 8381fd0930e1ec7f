// Stand-in for the maker's utility library: the ping stats log.
using System;

namespace Belrabex.Utilities.Logging.StatsLog
{
    [Serializable]
    public class PingEventStatsLog : StatsLogMessage
    {
        public PingEventStatsLog()
        {
        }

        public PingEventStatsLog(string agentId, string activationKey, bool cid)
            : base(agentId)
        {
            ActivationKey = activationKey;
            Cid = cid;
        }

        public string ActivationKey { get; set; }

        public bool Cid { get; set; }
    }
}
