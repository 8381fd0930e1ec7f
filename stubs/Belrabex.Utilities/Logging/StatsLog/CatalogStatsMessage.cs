// Stand-in for the maker's utility library: the stats log of a catalog update.
using System;

namespace Belrabex.Utilities.Logging.StatsLog
{
    [Serializable]
    public class CatalogStatsMessage : StatsLogMessage
    {
        public CatalogStatsMessage()
        {
        }

        public CatalogStatsMessage(string agentId, string fileName, string checksum, string modified)
            : base(agentId)
        {
            FileName = fileName;
            Checksum = checksum;
            Modified = modified;
        }

        public string FileName { get; set; }

        public string Checksum { get; set; }

        /// <summary>
        /// The Last-Modified text of the download.
        /// </summary>
        public string Modified { get; set; }
    }
}
