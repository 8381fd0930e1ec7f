/*
 * Buffers statistics log messages in memory and uploads them one at a time from a periodic timer.
 * Each pass peeks at the head of the shared queue, uploads it, and removes it only after the
 * upload returns, so a failed upload stays first in line for the next tick. The queue lock guards
 * the queue, while stopLock orders passes against each other and against Dispose.
 */
namespace Agent.Core.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    using Agent.Core.Licensing;

    using Belrabex.Utilities.Licensing;
    using Belrabex.Utilities.Logging;
    using Belrabex.Utilities.Logging.StatsLog;

    using log4net;

    /// <summary>
    /// Forwards statistics log messages to the backend: a bounded queue sent in batches every interval.
    /// </summary>
    public class LogForwarder : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Queue<StatsLogMessage> queue = new Queue<StatsLogMessage>();

        private readonly ILogBackendConnection logBackendConnection;

        private readonly int batchSize;

        private readonly int queueSize;

        private readonly Timer timer;

        private readonly object stopLock = new object();

        /// <summary>
        /// Written only under stopLock; each pass checks it, so ticks that arrive after Dispose do
        /// nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// A batch or queue size of 0 means no limit.
        /// </summary>
        public LogForwarder(TimeSpan forwardingInterval, License license = null, int batchSize = 0, int queueSize = 0)
        {
            // With no license argument, the license worker's current license supplies the URL,
            // corp id and key.
            license = license ?? LicenseWorker.Instance.GetLicense();
            this.batchSize = batchSize;
            this.queueSize = queueSize;
            this.logBackendConnection = new LogBackendConnection("LogForwarder", license.ApiUrl, license.CorpId,
                TimeSpan.FromSeconds(30), license.XmlKey, true);
            // The first tick comes one interval after construction, then one every interval, on
            // thread-pool threads that may overlap.
            this.timer = new Timer(this.ForwardStatsLogs, null, forwardingInterval, forwardingInterval);
        }

        public void Enqueue(StatsLogMessage message)
        {
            // The timer thread peeks at and dequeues this same queue, so the count check and the
            // add must happen together.
            lock (this.queue)
            {
                // A full queue drops the newest message.
                if (this.queueSize > 0 && this.queue.Count >= this.queueSize)
                {
                    Log.WarnFormat("Stats log queue is full ({0}), message dropped", this.queueSize);
                    return;
                }

                this.queue.Enqueue(message);
            }
        }

        private void ForwardStatsLogs(object notUsed)
        {
            lock (this.stopLock)
            {
                if (this.disposed)
                {
                    return;
                }

                // With batchSize 3 and 5 messages queued, a pass sends 3 and the other 2 wait a
                // tick; with batchSize 0 it drains the whole queue.
                for (int sent = 0; this.batchSize <= 0 || sent < this.batchSize; sent++)
                {
                    StatsLogMessage message;
                    lock (this.queue)
                    {
                        if (this.queue.Count == 0)
                        {
                            return;
                        }

                        // Peek rather than Dequeue keeps the order and loses nothing if the upload
                        // throws; the lock is released before the network call so Enqueue is not
                        // blocked.
                        message = this.queue.Peek();
                    }

                    try
                    {
                        this.logBackendConnection.UploadData(message);
                    }
                    catch (Exception e)
                    {
                        // The message stays first in the queue and is tried again on the next tick.
                        Log.Error("Unable to upload stats log; will retry", e);
                        return;
                    }

                    // Removes the message peeked above, since only this method dequeues and
                    // stopLock admits one pass at a time.
                    lock (this.queue)
                    {
                        this.queue.Dequeue();
                    }
                }
            }
        }

        public void Dispose()
        {
            // Waits for a pass in progress to finish before disposing the timer; later calls
            // return at once.
            lock (this.stopLock)
            {
                if (this.disposed)
                {
                    return;
                }

                this.disposed = true;
                this.timer.Dispose();
            }
        }
    }
}
