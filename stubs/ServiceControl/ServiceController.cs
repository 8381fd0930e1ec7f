// Stand-in for the service control manager (System.ServiceProcess): one installed service.
namespace System.ServiceProcess
{
    /// <summary>
    /// Controls the service of the given name: reads its state, starts and stops it.
    /// </summary>
    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            throw new NotImplementedException("issue 7");
        }

        public string DisplayName
        {
            get { throw new NotImplementedException("issue 7"); }
        }

        public ServiceControllerStatus Status
        {
            get { throw new NotImplementedException("issue 7"); }
        }

        public void Start()
        {
            throw new NotImplementedException("issue 7");
        }

        public void Stop()
        {
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// Waits until the service reaches the status; throws when the timeout runs out.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            throw new NotImplementedException("issue 7");
        }

        public void Dispose()
        {
        }
    }
}
