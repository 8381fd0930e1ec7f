// Stand-in for the WMI host (System.Management): data queries answered from this machine.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs "SELECT <properties or *> FROM <class> [WHERE <property> = <value> [AND ...]]" over the classes
    /// Win32_PhysicalMemory (Capacity: bytes of memory, /proc/meminfo MemTotal) and Win32_LogicalDisk
    /// (DeviceID and Name: the mount point, DriveType: 3 for fixed, FileSystem, FreeSpace and Size: bytes;
    /// one per file system). Other classes are not supported.
    /// </summary>
    internal static class DataQuery
    {
        private static readonly Regex SelectPattern = new Regex(
            @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ConditionPattern = new Regex(
            @"^\s*(?<property>\w+)\s*(?<operator>=|<>|!=)\s*(?<value>'[^']*'|""[^""]*""|\S+)\s*$",
            RegexOptions.Singleline);

        public static List<ManagementBaseObject> Run(string queryString)
        {
            Match match = SelectPattern.Match(queryString ?? string.Empty);
            if (!match.Success)
            {
                throw new InvalidOperationException("Invalid query: " + queryString);
            }

            string className = match.Groups["class"].Value;
            List<Dictionary<string, object>> instances;
            string[] classProperties;
            if (className.Equals("Win32_PhysicalMemory", StringComparison.OrdinalIgnoreCase))
            {
                classProperties = new[] {"Capacity"};
                instances = PhysicalMemory();
            }
            else if (className.Equals("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
            {
                classProperties = new[] {"DeviceID", "Name", "DriveType", "FileSystem", "FreeSpace", "Size"};
                instances = LogicalDisks();
            }
            else
            {
                throw new NotSupportedException("Invalid class: " + className);
            }

            List<string> selected = SelectedProperties(match.Groups["properties"].Value, classProperties, queryString);
            var results = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> instance in instances)
            {
                if (match.Groups["where"].Success && !Matches(instance, match.Groups["where"].Value, queryString))
                {
                    continue;
                }
                var result = new ManagementObject();
                foreach (string property in selected)
                {
                    result.Properties.Add(property, instance[property]);
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// The selected names in the class's spelling and order; "*" selects them all.
        /// </summary>
        private static List<string> SelectedProperties(string list, string[] classProperties, string queryString)
        {
            var requested = new List<string>();
            foreach (string part in list.Split(','))
            {
                requested.Add(part.Trim());
            }
            if (requested.Count == 1 && requested[0] == "*")
            {
                return new List<string>(classProperties);
            }
            foreach (string name in requested)
            {
                if (Array.FindIndex(classProperties, p => p.Equals(name, StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    throw new InvalidOperationException("Invalid query: " + queryString);
                }
            }
            return new List<string>(Array.FindAll(classProperties,
                p => requested.Exists(r => r.Equals(p, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// True when every "property op value" of the AND-joined condition holds; numbers compare as numbers,
        /// text without regard to case.
        /// </summary>
        private static bool Matches(Dictionary<string, object> instance, string where, string queryString)
        {
            foreach (string condition in Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                Match match = ConditionPattern.Match(condition);
                object actual;
                if (!match.Success || !instance.TryGetValue(match.Groups["property"].Value, out actual))
                {
                    throw new InvalidOperationException("Invalid query: " + queryString);
                }
                string expected = match.Groups["value"].Value;
                bool quoted = expected.Length >= 2 && (expected[0] == '\'' || expected[0] == '"');
                if (quoted)
                {
                    expected = expected.Substring(1, expected.Length - 2);
                }

                bool equal;
                decimal expectedNumber;
                if (!quoted && actual != null && !(actual is string)
                    && decimal.TryParse(expected, NumberStyles.Number, CultureInfo.InvariantCulture, out expectedNumber))
                {
                    equal = Convert.ToDecimal(actual, CultureInfo.InvariantCulture) == expectedNumber;
                }
                else
                {
                    equal = string.Equals(Convert.ToString(actual, CultureInfo.InvariantCulture), expected,
                        StringComparison.OrdinalIgnoreCase);
                }

                if (equal != (match.Groups["operator"].Value == "="))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One module holding all of this machine's memory; none when /proc/meminfo cannot be read.
        /// </summary>
        private static List<Dictionary<string, object>> PhysicalMemory()
        {
            var instances = new List<Dictionary<string, object>>();
            string[] lines;
            try
            {
                lines = File.ReadAllLines("/proc/meminfo");
            }
            catch (IOException)
            {
                return instances;
            }
            catch (UnauthorizedAccessException)
            {
                return instances;
            }
            foreach (string line in lines)
            {
                if (!line.StartsWith("MemTotal:", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] parts = line.Substring("MemTotal:".Length).Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                ulong kilobytes;
                if (parts.Length > 0 && ulong.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out kilobytes))
                {
                    instances.Add(NewInstance("Capacity", kilobytes * 1024));
                }
                break;
            }
            return instances;
        }

        /// <summary>
        /// The ready drives of fixed, removable, network and CD types, one per file system: mounts of a file
        /// system already listed (the same device in /proc/self/mountinfo) are left out.
        /// </summary>
        private static List<Dictionary<string, object>> LogicalDisks()
        {
            Dictionary<string, string> devices = MountDevices();
            var seenDevices = new HashSet<string>();
            var instances = new List<Dictionary<string, object>>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                uint driveType;
                switch (drive.DriveType)
                {
                    case DriveType.Removable:
                        driveType = 2;
                        break;
                    case DriveType.Fixed:
                        driveType = 3;
                        break;
                    case DriveType.Network:
                        driveType = 4;
                        break;
                    case DriveType.CDRom:
                        driveType = 5;
                        break;
                    default:
                        // RAM disks and pseudo file systems (proc, sysfs, tmpfs...) are no logical disks here.
                        continue;
                }

                try
                {
                    string device;
                    if (!drive.IsReady
                        || devices.TryGetValue(drive.RootDirectory.FullName, out device) && !seenDevices.Add(device))
                    {
                        continue;
                    }
                    Dictionary<string, object> instance = NewInstance("DeviceID", drive.Name);
                    instance["Name"] = drive.Name;
                    instance["DriveType"] = driveType;
                    instance["FileSystem"] = drive.DriveFormat;
                    instance["FreeSpace"] = (ulong) drive.AvailableFreeSpace;
                    instance["Size"] = (ulong) drive.TotalSize;
                    instances.Add(instance);
                }
                catch (IOException)
                {
                    // Gone or unreadable between listing and reading: not listed.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return instances;
        }

        /// <summary>
        /// Mount point to device number ("major:minor") from /proc/self/mountinfo; empty where there is none.
        /// </summary>
        private static Dictionary<string, string> MountDevices()
        {
            var devices = new Dictionary<string, string>();
            try
            {
                if (!File.Exists("/proc/self/mountinfo"))
                {
                    return devices;
                }
                foreach (string line in File.ReadAllLines("/proc/self/mountinfo"))
                {
                    // "36 35 98:0 /mnt1 /mnt/parent rw,noatime ...": field 3 is the device, field 5 the mount
                    // point, with spaces and the like written as octal escapes ("\040").
                    string[] fields = line.Split(' ');
                    if (fields.Length < 5)
                    {
                        continue;
                    }
                    string mountPoint = Regex.Replace(fields[4], @"\\([0-7]{3})",
                        m => ((char) Convert.ToInt32(m.Groups[1].Value, 8)).ToString());
                    // A later mount over the same point hides the earlier one.
                    devices[mountPoint] = fields[2];
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return devices;
        }

        private static Dictionary<string, object> NewInstance(string property, object value)
        {
            var instance = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            instance[property] = value;
            return instance;
        }
    }
}
