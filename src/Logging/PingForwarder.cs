// ReSharper disable once CheckNamespace
namespace Agent.Core.Logging
{
    using System;
    using System.Reflection;
    using System.Threading;

    using Agent.Core.Configuration;
    using Agent.Core.Licensing;

    using log4net;

    using State = Belrabex.Utilities.Logging.State;

    /// <summary>
    /// Forwards ping log entries to the backend.
    /// </summary>
    public class PingForwarder : IDisposable
    {
        #region Static Fields


     
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Fields

        /// <summary>
        /// The license used for backend connections.
        /// </summary>
        private readonly Belrabex.Utilities.Licensing.License license;

        /// <summary>
        /// The log backend connection.
        /// </summary>
        private readonly Belrabex.Utilities.Logging.ILogBackendConnection logBackendConnection;

        /// <summary>
        /// The config.
        /// </summary>
        private readonly IConfigWorker config;

        /// <summary>
        /// The timer.
        /// </summary>
        private readonly Timer timer;

        /// <summary>
        /// The state.
        /// </summary>
        private State state;

        /// <summary>
        /// The sleep time.
        /// </summary>
        private readonly TimeSpan sleepTime;

        /// <summary>
        /// The reschedule time.
        /// </summary>
        private readonly TimeSpan rescheduleTime;

        /// <summary>
        /// The disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The stop lock.
        /// </summary>
        private readonly object stopLock;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PingForwarder"/> class.
        /// </summary>
        /// <param name="sendTimeout">The send timeout.</param>
        /// <param name="forwardInterval">The forward interval.</param>
        /// <param name="rescheduleInterval">The reschedule interval.</param>
        /// <param name="license">The license.</param>
        /// <param name="logBackendConnection">The log backend connection.</param>
        /// <param name="configWorker">The config worker.</param>
        public PingForwarder(TimeSpan sendTimeout, TimeSpan forwardInterval, TimeSpan rescheduleInterval,
            // ReSharper disable once InconsistentNaming
            Belrabex.Utilities.Licensing.License license = null,
            Belrabex.Utilities.Logging.ILogBackendConnection logBackendConnection = null,
            IConfigWorker configWorker = null)
        {
            // stopLock serializes timer callbacks with Dispose, so Dispose waits for an upload in
            // progress and a later callback sees the disposed flag.
            this.stopLock = new object();

            this.rescheduleTime = rescheduleInterval;
            
            // Null arguments fall back to the process-wide instances. The license has to be
            // resolved first because the default connection reads its ApiUrl, CorpId and XmlKey.
            this.license = license ?? LicenseWorker.Instance.GetLicense();
            this.config = configWorker ?? ConfigWorker.Instance;
            
            this.logBackendConnection = logBackendConnection
                                          ?? new Belrabex.Utilities.Logging.LogBackendConnection(
                                              "LogBackendConnection",
                                              this.license.ApiUrl, 
                                              this.license.CorpId, 
                                              sendTimeout,
                                              this.license.XmlKey,
                                              true);

            this.sleepTime = forwardInterval;
            this.state = State.NotRunning;
            // The timer is created without a due time, so it does not fire until Change is called.
            // The first ping runs synchronously, which means the constructor blocks until that
            // upload finishes or fails. Upload errors are caught inside and never escape the
            // constructor.
            this.timer = new Timer(this.ForwardPingStatsLogs);
            this.ForwardPingStatsLogs(this); // <--- first call
            // This replaces whatever schedule the first call set, so a failed first send is next
            // tried after forwardInterval rather than rescheduleInterval.
            this.timer.Change(this.sleepTime, this.sleepTime);
        }

        #endregion

        #region Methods

        /// <summary>
        /// The forward ping stats logs.
        /// </summary>
        /// <param name="notUsed">
        /// The not used.
        /// </param>
        private void ForwardPingStatsLogs(object notUsed)
        {
            lock (this.stopLock)
            {
                if (this.disposed)
                {
                    Log.DebugFormat("{0}::{1}, disposed");

                    return;
                }

                if (this.state.Equals(State.NotRunning))
                {
                    this.state = State.Running;
                    try
                    {
                        var statsLogMessage = new Belrabex.Utilities.Logging.StatsLog.PingEventStatsLog(
                            this.config.AgentId, this.license.ActivationKey, this.license.IsFeatureAvailable(Belrabex.Utilities.Licensing.Features.CID));
                        this.logBackendConnection.UploadData(statsLogMessage);

                        // After a successful send the full interval restarts from now.
                        this.timer.Change(this.sleepTime, this.sleepTime);
                    }
                    catch (ObjectDisposedException e)
                    {
                        Log.Error("Ping forwarder is already disposed - most likely corpId is null. ", e);
                        /* We do not reschedule here; in this scenario it is likely that agent is being 
                         * deactivated or at least corpId is nulled - neither are cases where it makes sense to
                         * reschedule this job. */
                    }
                    catch (Exception e)
                    {
                        Log.Error("Unable to upload data to server; will retry in: " + this.rescheduleTime, e);
                        // After a failure the next attempt comes after rescheduleTime, then every
                        // sleepTime. For example, with 30 s and 5 min it retries in 30 s, then
                        // every 5 min.
                        this.timer.Change(this.rescheduleTime, this.sleepTime);
                    }
                    finally
                    {
                        // Reset in finally so a failed upload never leaves the forwarder stuck in
                        // Running.
                        this.state = State.NotRunning;
                    }
                }
                else
                {
                    Log.DebugFormat("{0}::{1}, job already running {2}");
                }
            }
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            lock (this.stopLock)
            {
                // Repeated Dispose calls return here and do nothing.
                if (this.disposed)
                {
                    return;
                }

                // Set before the timer is disposed, so a callback already waiting on stopLock
                // returns at the disposed check.
                this.disposed = true;
                if (!disposing)
                {
                    return;
                }

                Log.DebugFormat("{0}::{1}, instance {2}", this.GetHashCode());
                if (this.timer != null)
                {
                    // Exceptions from Timer.Dispose are swallowed so Dispose never throws.
                    try
                    {
                        this.timer.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
    }
}
