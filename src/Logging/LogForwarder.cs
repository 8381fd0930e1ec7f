namespace Agent.Core.Logging
{
    using System;

    using Belrabex.Utilities.Licensing;
    using Belrabex.Utilities.Logging.StatsLog;

    /// <summary>
    /// Forwards statistics log messages to the backend.
    /// </summary>
    public class LogForwarder : IDisposable
    {
        public LogForwarder(TimeSpan forwardingInterval, License license = null, int batchSize = 0, int queueSize = 0)
        {
            throw new NotImplementedException("issue 3");
        }

        public void Enqueue(StatsLogMessage message)
        {
            throw new NotImplementedException("issue 3");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 3");
        }
    }
}
