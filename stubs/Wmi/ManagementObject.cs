// Stand-in for the WMI host (System.Management): WMI objects, collections and classes.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// A WMI object: a set of named properties, also reached through the indexer.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        internal ManagementBaseObject()
        {
        }

        public PropertyDataCollection Properties
        {
            get { return properties; }
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName].Value; }
            set { properties[propertyName].Value = value; }
        }
    }

    /// <summary>
    /// A WMI instance, with methods.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject()
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            throw new NotImplementedException("issue 7");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            throw new NotImplementedException("issue 7");
        }
    }

    /// <summary>
    /// Options of a method call; callers pass null.
    /// </summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A WMI class, e.g. "Win32_NetworkAdapterConfiguration", and its instances.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
        {
            throw new NotImplementedException("issue 7");
        }

        public ManagementObjectCollection GetInstances()
        {
            throw new NotImplementedException("issue 7");
        }
    }

    /// <summary>
    /// The result of a query: enumerates WMI objects.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
        {
            items = new List<ManagementBaseObject>(objects);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// Runs a data query against this machine.
    /// </summary>
    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher()
            : this(new ObjectQuery())
        {
        }

        public ManagementObjectSearcher(ObjectQuery query)
        {
            Query = query;
        }

        public ObjectQuery Query { get; set; }

        /// <summary>
        /// The objects of this machine that the query selects; see <see cref="DataQuery"/> for what is
        /// understood. A malformed query or an unknown class throws.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(DataQuery.Run(Query == null ? null : Query.QueryString));
        }
    }
}
