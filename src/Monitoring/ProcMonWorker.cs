/*
 * Watches WMI process-stop events and calls OnStopped when a process whose name is in the watch
 * list exits. Names are added one at a time or from a dictionary's keys, and each name is dropped
 * from the list once its stop has been reported. Start blocks the calling thread until Stop sets
 * the state to STOPPED, so Stop must be called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Management;
using log4net;
using log4net.Repository.Hierarchy;

namespace Agent.Core.Monitoring
{
    public class ProcMonWorker
    {
        public enum ProcMonWorkerState
        {
            RUNNING = 0,
            STOPPED = 1,
        }

        public delegate void ProcMonStopEvent();

        private static readonly ILog log = LogManager.GetLogger(typeof(ProcMonWorker));
        /// <summary>
        /// Names being watched. AddProcess never adds a duplicate, and List.Contains compares names
        /// exactly and case-sensitively.
        /// </summary>
        private readonly List<string> runningProcList;
        private readonly ManagementEventWatcher stopWatcher;
        public ProcMonStopEvent OnStopped;
        public ProcMonWorkerState State { get; private set; }

        /// <summary>
        /// Starts the WMI watcher and subscribes the handler, then checks the state once a second
        /// until Stop sets STOPPED. An exception here is logged at debug level and ends the call.
        /// </summary>
        public void Start()
        {
            try
            {
                stopWatcher.Start();
                stopWatcher.EventArrived += onStopHandler;
                State = ProcMonWorkerState.RUNNING;
                while (State == ProcMonWorkerState.RUNNING)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                log.Debug(@"Exception in ProcMonWorker::Start()", e);
            }
        }

        public void Stop()
        {
            try
            {
                stopWatcher.Stop();
            }
            catch (Exception e)
            {
                log.Debug(@"Exception in ProcMonWorker::Stop()", e);
            }
            // Set after the watcher stop is attempted, even if that stop threw, so the loop in
            // Start always ends.
            this.State = ProcMonWorkerState.STOPPED;
        }

        public void AddProcess(string processName)
        {
            if (!runningProcList.Contains(processName))
            {
                runningProcList.Add(processName);
            }
        }

        /// <summary>
        /// Only the dictionary keys are used as process names; the values are ignored.
        /// </summary>
        public void AddProcesses(Dictionary<string, string> processNames)
        {
            foreach (var processName in processNames.Keys)
            {
                AddProcess(processName);
            }
        }

        public void RemoveProcess(string processName)
        {
            if (runningProcList.Contains(processName))
            {
                runningProcList.Remove(processName);
            }
        }

        /// <summary>
        /// The name comes from the event's ProcessName property. With no OnStopped handler
        /// attached, the event is ignored and the name stays in the list. Otherwise the callback
        /// runs before the name is removed, so if the callback throws, the name remains.
        /// </summary>
        private void onStopHandler(object sender, EventArrivedEventArgs e)
        {
            var processName = e.NewEvent.Properties["ProcessName"].Value as string;
            if (OnStopped != null)
            {
                if (runningProcList.Contains(processName))
                {
                    OnStopped();
                    runningProcList.Remove(processName);
                }
            }
        }

        public ProcMonWorker()
        {
            stopWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace"));
            runningProcList = new List<string>();
        }
    }
}
