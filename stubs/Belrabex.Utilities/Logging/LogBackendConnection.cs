// Stand-in for the maker's utility library: upload of stats-log messages to the log backend.
using System;
using Belrabex.Utilities.Logging.StatsLog;

namespace Belrabex.Utilities.Logging
{
    public interface ILogBackendConnection
    {
        /// <summary>
        /// Sends one message; a failure throws.
        /// </summary>
        void UploadData(StatsLogMessage message);
    }

    public class LogBackendConnection : ILogBackendConnection
    {
        public LogBackendConnection(string name, string apiUrl, string corpId, TimeSpan sendTimeout, string xmlKey, bool flag)
        {
            throw new NotImplementedException("issue 3");
        }

        public void UploadData(StatsLogMessage message)
        {
            throw new NotImplementedException("issue 3");
        }
    }
}
