// Stand-in for the maker's utility library: the scan result stats log.
using System;
using System.Collections.Generic;

namespace Belrabex.Utilities.Logging.StatsLog
{
    [Serializable]
    public class ScanEventStatsLog : StatsLogMessage
    {
        public ScanEventStatsLog()
        {
        }

        public ScanEventStatsLog(string agentId)
            : base(agentId)
        {
        }

        public List<App> Applications { get; } = new List<App>();

        public List<Malware> Malware { get; } = new List<Malware>();
    }
}
