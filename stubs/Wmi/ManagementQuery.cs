// Stand-in for the WMI host (System.Management): query texts.
namespace System.Management
{
    /// <summary>
    /// A WMI query given as text.
    /// </summary>
    public abstract class ManagementQuery
    {
        public string QueryString { get; set; }
    }

    /// <summary>
    /// A data query, e.g. "SELECT FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3".
    /// </summary>
    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery()
        {
        }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    /// <summary>
    /// An event query, e.g. "SELECT * FROM Win32_ProcessStopTrace".
    /// </summary>
    public class WqlEventQuery : ManagementQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }
    }
}
