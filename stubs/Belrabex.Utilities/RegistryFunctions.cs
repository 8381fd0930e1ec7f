// Stand-in for the maker's utility library: registry look-ups and name-server values.
using System;
using System.Collections.Generic;
using System.Net;

namespace Belrabex.Utilities
{
    public static class RegistryFunctions
    {
        public static bool CheckRegistry(string path, string value)
        {
            throw new NotImplementedException("issue 5");
        }

        /// <summary>
        /// True when an entry of that name exists under the key (the display name, a space, then the KB).
        /// </summary>
        public static bool CheckRegistryForMSPatch(string keyPath, string entryName)
        {
            throw new NotImplementedException("issue 5");
        }

        /// <summary>
        /// The registry value that stores the name servers.
        /// </summary>
        public static object NameServers2RegistryObject(List<IPAddress> nameServers)
        {
            throw new NotImplementedException("issue 7");
        }

        /// <summary>
        /// The name servers of a stored registry value or a comma-separated string; never null.
        /// </summary>
        public static List<IPAddress> RegistryObject2NameServerList(object value)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
