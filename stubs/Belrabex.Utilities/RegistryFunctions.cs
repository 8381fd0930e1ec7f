// Stand-in for the maker's utility library: registry look-ups and name-server values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using log4net;
using Microsoft.Win32;

namespace Belrabex.Utilities
{
    public static class RegistryFunctions
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(RegistryFunctions));

        // REGISTRY check: path is a key with its hive ("HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\App" or
        // "HKLM\SOFTWARE\Vendor\App"; without a hive it is read under HKEY_LOCAL_MACHINE); value, when not
        // empty (or "<empty>"), names a value that must exist under that key.
        public static bool CheckRegistry(string path, string value)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                RegistryKey hive;
                string keyPath = SplitHive(path.Trim().Trim('\\'), out hive);
                bool anyValue = string.IsNullOrEmpty(value) || value.Trim() == "<empty>";
                if (keyPath.Length == 0)
                {
                    // The hive itself; it is shared, so it is not closed here.
                    return anyValue || ContainsName(hive.GetValueNames(), value);
                }
                using (RegistryKey key = hive.OpenSubKey(keyPath))
                {
                    return key != null && (anyValue || ContainsName(key.GetValueNames(), value));
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Could not read the registry key " + path, e);
                return false;
            }
        }

        /// <summary>
        /// True when the key at keyPath under HKEY_LOCAL_MACHINE has a subkey of that name (the display name,
        /// a space, then the KB); names compare without regard to case, as in the registry.
        /// </summary>
        public static bool CheckRegistryForMSPatch(string keyPath, string entryName)
        {
            if (string.IsNullOrEmpty(keyPath) || string.IsNullOrEmpty(entryName))
            {
                return false;
            }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath.Trim('\\')))
                {
                    return key != null && ContainsName(key.GetSubKeyNames(), entryName);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Could not read the registry key HKEY_LOCAL_MACHINE\\" + keyPath, e);
                return false;
            }
        }

        /// <summary>
        /// The registry value that stores the name servers.
        /// </summary>
        public static object NameServers2RegistryObject(List<IPAddress> nameServers)
        {
            if (nameServers == null)
            {
                return string.Empty;
            }
            return string.Join(",", nameServers.Where(a => a != null).Select(a => a.ToString()));
        }

        /// <summary>
        /// The name servers of a stored registry value or a comma-separated string; never null.
        /// </summary>
        public static List<IPAddress> RegistryObject2NameServerList(object value)
        {
            var nameServers = new List<IPAddress>();
            if (value == null)
            {
                return nameServers;
            }
            var entries = value as string[] ?? new[] {value.ToString()};
            foreach (string entry in entries.Where(e => e != null))
            {
                foreach (string part in entry.Split(new[] {',', ' '}, StringSplitOptions.RemoveEmptyEntries))
                {
                    IPAddress address;
                    if (IPAddress.TryParse(part.Trim(), out address))
                    {
                        nameServers.Add(address);
                    }
                    else
                    {
                        Logger.DebugFormat("Skipping name server entry that is no address: {0}", part);
                    }
                }
            }
            return nameServers;
        }

        /// <summary>
        /// The hive named by the first part of the path (full or short name) and the rest of the path;
        /// HKEY_LOCAL_MACHINE and the whole path when the first part names no hive.
        /// </summary>
        private static string SplitHive(string path, out RegistryKey hive)
        {
            int separator = path.IndexOf('\\');
            string first = separator < 0 ? path : path.Substring(0, separator);
            string rest = separator < 0 ? string.Empty : path.Substring(separator + 1);
            switch (first.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    hive = Registry.LocalMachine;
                    return rest;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    hive = Registry.CurrentUser;
                    return rest;
                case "HKEY_USERS":
                case "HKU":
                    hive = Registry.Users;
                    return rest;
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    hive = Registry.ClassesRoot;
                    return rest;
                case "HKEY_CURRENT_CONFIG":
                case "HKCC":
                    hive = Registry.CurrentConfig;
                    return rest;
                default:
                    hive = Registry.LocalMachine;
                    return path;
            }
        }

        /// <summary>
        /// True when the name is among the names, without regard to case, as registry names compare.
        /// </summary>
        private static bool ContainsName(string[] names, string name)
        {
            foreach (string candidate in names)
            {
                if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
