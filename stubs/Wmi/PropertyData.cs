// Stand-in for the WMI host (System.Management): named property values of a WMI object.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// One named value of a WMI object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            PropertyName = name;
            Value = value;
        }

        internal string PropertyName { get; private set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// The properties of a WMI object; names compare case-insensitively, as in WMI.
    /// </summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> items = new List<PropertyData>();

        internal PropertyDataCollection()
        {
        }

        /// <summary>
        /// An unknown name throws, as WMI does ("Not found").
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                var found = Find(propertyName);
                if (found == null)
                {
                    throw new ArgumentException("Not found: " + propertyName, "propertyName");
                }
                return found;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Adds a property, or replaces the value of the one with that name.
        /// </summary>
        internal void Add(string propertyName, object value)
        {
            var found = Find(propertyName);
            if (found != null)
            {
                found.Value = value;
            }
            else
            {
                items.Add(new PropertyData(propertyName, value));
            }
        }

        private PropertyData Find(string propertyName)
        {
            return items.Find(p => string.Equals(p.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
