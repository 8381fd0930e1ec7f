// Stand-in for the maker's utility library: one shared instance per type for the whole process.
using System;
using System.Collections.Generic;

namespace Belrabex.Utilities
{
    public class SingletonFactory
    {
        private static readonly object Locker = new object();
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        public T CreateInstance<T>() where T : new()
        {
            lock (Locker)
            {
                object instance;
                if (!Instances.TryGetValue(typeof(T), out instance))
                {
                    instance = new T();
                    Instances[typeof(T)] = instance;
                }
                return (T)instance;
            }
        }
    }
}
