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

        /// <summary>
        /// The in-parameters of the method, each set to null, to be filled in and passed to InvokeMethod.
        /// A method the object does not have throws.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return MethodParameters(methodName);
        }

        /// <summary>
        /// Runs the method; the result holds its out-parameters, among them ReturnValue.
        /// A method the object does not have throws.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return Invoke(methodName, inParameters);
        }

        internal virtual ManagementBaseObject MethodParameters(string methodName)
        {
            throw new NotSupportedException("Invalid method: " + methodName);
        }

        internal virtual ManagementBaseObject Invoke(string methodName, ManagementBaseObject inParameters)
        {
            throw new NotSupportedException("Invalid method: " + methodName);
        }
    }

    /// <summary>
    /// Options of a method call; callers pass null.
    /// </summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A WMI class, e.g. "Win32_NetworkAdapterConfiguration", and its instances. The path is the class
    /// name, optionally after a namespace ("root\cimv2:Win32_NetworkAdapterConfiguration"). Only
    /// Win32_NetworkAdapterConfiguration has instances here (see <see cref="NetworkAdapterConfiguration"/>).
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path ?? string.Empty;
            int colon = className.LastIndexOf(':');
            if (colon >= 0)
            {
                className = className.Substring(colon + 1);
            }
            className = className.Trim();
        }

        /// <summary>
        /// The instances of the class on this machine, read now; another class throws.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            if (className.Equals(NetworkAdapterConfiguration.ClassName, StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(NetworkAdapterConfiguration.Instances());
            }
            throw new NotSupportedException("Invalid class: " + className);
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
