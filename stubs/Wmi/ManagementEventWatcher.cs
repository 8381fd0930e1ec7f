// Stand-in for the WMI host (System.Management): event subscriptions.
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
    /// Delivers the events of an event query to EventArrived between Start and Stop.
    /// </summary>
    public class ManagementEventWatcher
    {
        public ManagementEventWatcher(WqlEventQuery query)
        {
            Query = query;
        }

        public WqlEventQuery Query { get; private set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            throw new NotImplementedException("issue 6");
        }

        public void Stop()
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
