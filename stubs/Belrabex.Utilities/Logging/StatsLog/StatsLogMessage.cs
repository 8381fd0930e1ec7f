// Stand-in for the maker's utility library: base of the stats-log messages.
using System;

namespace Belrabex.Utilities.Logging.StatsLog
{
    /// <summary>
    /// A message for the log backend, from one agent, stamped when created.
    /// </summary>
    [Serializable]
    public abstract class StatsLogMessage
    {
        protected StatsLogMessage()
        {
        }

        protected StatsLogMessage(string agentId)
        {
            AgentId = agentId;
            Timestamp = DateTime.UtcNow;
        }

        public string AgentId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
