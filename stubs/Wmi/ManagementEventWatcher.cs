// Stand-in for the WMI host (System.Management): event subscriptions.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// One delivered event; NewEvent carries its properties (e.g. "ProcessName").
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>
    /// Delivers the events of an event query to EventArrived between Start and Stop. Only the class
    /// Win32_ProcessStopTrace is understood ("SELECT * FROM Win32_ProcessStopTrace" or the bare class
    /// name): the process list of this machine is read every half second, and each process gone since
    /// the last reading raises one event with ProcessName (the name as Windows gives it, with ".exe")
    /// and ProcessID. Events arrive on the watcher's own thread; a process that starts and ends between
    /// two readings is not seen.
    /// </summary>
    public class ManagementEventWatcher
    {
        private const int PollIntervalMilliseconds = 500;

        private static readonly Regex ProcessStopQuery = new Regex(
            @"^\s*((SELECT\s+\*\s+FROM\s+)?Win32_ProcessStopTrace)\s*$", RegexOptions.IgnoreCase);

        private readonly object sync = new object();
        private ManualResetEvent stopSignal;
        private Thread thread;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            Query = query;
        }

        public WqlEventQuery Query { get; private set; }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Begins watching; the processes running now are the ones whose end is reported. Does nothing
        /// when already started. Another query throws.
        /// </summary>
        public void Start()
        {
            string queryString = Query == null ? null : Query.QueryString;
            if (queryString == null || !ProcessStopQuery.IsMatch(queryString))
            {
                throw new NotSupportedException("Invalid query: " + queryString);
            }
            lock (sync)
            {
                if (thread != null)
                {
                    return;
                }
                Dictionary<int, string> running = RunningProcesses();
                var signal = new ManualResetEvent(false);
                stopSignal = signal;
                thread = new Thread(() => Watch(running, signal));
                thread.IsBackground = true;
                thread.Name = "ManagementEventWatcher";
                thread.Start();
            }
        }

        /// <summary>
        /// Ends watching: no event is raised once Stop returns (unless called from an event handler,
        /// where the current reading's remaining events are dropped).
        /// </summary>
        public void Stop()
        {
            Thread stopped;
            lock (sync)
            {
                if (thread == null)
                {
                    return;
                }
                stopped = thread;
                stopSignal.Set();
                thread = null;
                stopSignal = null;
            }
            if (stopped != Thread.CurrentThread)
            {
                stopped.Join();
            }
        }

        private void Watch(Dictionary<int, string> running, ManualResetEvent signal)
        {
            while (!signal.WaitOne(PollIntervalMilliseconds))
            {
                Dictionary<int, string> now = RunningProcesses();
                foreach (KeyValuePair<int, string> process in running)
                {
                    if (now.ContainsKey(process.Key))
                    {
                        continue;
                    }
                    if (signal.WaitOne(0))
                    {
                        break;
                    }
                    Raise(process.Key, process.Value);
                }
                running = now;
            }
            signal.Close();
        }

        private void Raise(int processId, string processName)
        {
            EventArrivedEventHandler handler = EventArrived;
            if (handler == null)
            {
                return;
            }
            var stopTrace = new ManagementBaseObject();
            stopTrace.Properties.Add("ProcessName", processName);
            stopTrace.Properties.Add("ProcessID", (uint) processId);
            try
            {
                handler(this, new EventArrivedEventArgs(stopTrace));
            }
            catch (Exception)
            {
                // A failing handler must not end the watching.
            }
        }

        /// <summary>
        /// Id to name ("sleep.exe") of every process of this machine; processes that end while being
        /// read are left out.
        /// </summary>
        private static Dictionary<int, string> RunningProcesses()
        {
            var running = new Dictionary<int, string>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string name = process.ProcessName;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        name += ".exe";
                    }
                    running[process.Id] = name;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            return running;
        }
    }
}
