// Stand-in for the maker's utility library: checks and facts about this computer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using log4net;

namespace Belrabex.Utilities
{
    public static class SystemFunctions
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SystemFunctions));

        /// <summary>
        /// The interactive user; here the user the agent runs as.
        /// </summary>
        public static string GetExplorerUser()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// The OS product name, as <see cref="OSInfo.Base"/>.
        /// </summary>
        public static string GetOSName()
        {
            return OSInfo.ProductName();
        }

        // CPU value: a whole number is the minimum count of logical processors; other text is a
        // case-insensitive part of the processor's model name. An empty value matches any computer.
        public static bool CheckCPU(string value)
        {
            if (IsEmptyValue(value))
            {
                return true;
            }
            int processors;
            if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out processors))
            {
                return Environment.ProcessorCount >= processors;
            }
            string model = ProcessorModelName();
            return !string.IsNullOrEmpty(model) && model.IndexOf(value.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // RAM value: the minimum physical memory in megabytes (whole number, e.g. "2048"), compared with
        // MemTotal of /proc/meminfo. An empty value matches any computer; an unreadable one matches none.
        public static bool CheckRAM(string value)
        {
            if (IsEmptyValue(value))
            {
                return true;
            }
            long minimumMegabytes;
            if (!TryParseMegabytes(value, out minimumMegabytes))
            {
                return false;
            }
            long totalBytes = TotalMemoryBytes();
            return totalBytes > 0 && totalBytes / (1024 * 1024) >= minimumMegabytes;
        }

        // DISKSPACE value: the minimum free space in megabytes (whole number, e.g. "500") of the fixed drive
        // that holds the data folder (else the root file system). An empty value matches any computer.
        public static bool CheckDiskSpace(string value)
        {
            if (IsEmptyValue(value))
            {
                return true;
            }
            long minimumMegabytes;
            if (!TryParseMegabytes(value, out minimumMegabytes))
            {
                return false;
            }
            DriveInfo drive = DataFolderDrive();
            if (drive == null)
            {
                return false;
            }
            try
            {
                return drive.AvailableFreeSpace / (1024 * 1024) >= minimumMegabytes;
            }
            catch (Exception e)
            {
                Logger.Warn("Could not read the free space of " + drive.Name, e);
                return false;
            }
        }

        /// <summary>
        /// True when a named mutex of that name exists; location is then the name, else empty.
        /// Mono shares named mutexes between processes only when MONO_ENABLE_SHM is set; without it
        /// only the mutexes of this process are seen.
        /// </summary>
        public static bool CheckMutex(string mutexName, out string location)
        {
            location = string.Empty;
            if (string.IsNullOrEmpty(mutexName))
            {
                return false;
            }
            Mutex mutex = null;
            try
            {
                if (!Mutex.TryOpenExisting(mutexName, out mutex))
                {
                    return false;
                }
                location = mutexName;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex exists, but this process may not open it.
                location = mutexName;
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("Could not open the mutex " + mutexName, e);
                return false;
            }
            finally
            {
                if (mutex != null)
                {
                    mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// True when a process of that name runs; the name is tried with and without an ".exe" suffix.
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return false;
            }
            string name = processName.Trim();
            string other = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 4)
                : name + ".exe";
            foreach (string candidate in new[] {name, other})
            {
                if (candidate.Length == 0)
                {
                    continue;
                }
                Process[] processes = Process.GetProcessesByName(candidate);
                bool found = processes.Length > 0;
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
                if (found)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when each given part matches this computer: the OS name is part of <see cref="OSInfo.Base"/>,
        /// the architecture and the service pack equal <see cref="OSInfo.Arch"/> and <see cref="OSInfo.ServicePack"/>
        /// (all without regard to case). Empty parts match anything.
        /// </summary>
        public static bool CheckOS(string name, string arch, string servicePack)
        {
            var os = new OSInfo();
            if (!string.IsNullOrEmpty(name) && (os.Base ?? string.Empty).IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(arch) && !string.Equals(arch, os.Arch, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(servicePack) && !string.Equals(servicePack, os.ServicePack, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The names of the user's groups, in the order <c>id -Gn</c> gives them; empty when they cannot be
        /// found. The machine name is not used: the groups are those of this computer.
        /// </summary>
        public static List<string> GetGroups(string user, string machineName)
        {
            const int timeoutMilliseconds = 10000;
            var groups = new List<string>();
            if (string.IsNullOrEmpty(user))
            {
                return groups;
            }

            try
            {
                var startInfo = new ProcessStartInfo("id", "-Gn -- \"" + user.Replace("\"", string.Empty) + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    process.ErrorDataReceived += (sender, e) => { };
                    process.BeginErrorReadLine();
                    var output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        Logger.Warn("Looking up the groups of " + user + " timed out");
                        process.Kill();
                        return groups;
                    }
                    if (process.ExitCode != 0)
                    {
                        Logger.Warn("Looking up the groups of " + user + " failed with exit code " + process.ExitCode);
                        return groups;
                    }
                    groups.AddRange(output.Result.Split(new[] {' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Could not look up the groups of " + user, e);
            }
            return groups;
        }

        private static bool IsEmptyValue(string value)
        {
            // Catalogs write "<empty>" where a check has no value (as for BINARY checks).
            return string.IsNullOrEmpty(value) || value.Trim().Length == 0 || value.Trim() == "<empty>";
        }

        private static bool TryParseMegabytes(string value, out long megabytes)
        {
            if (long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out megabytes))
            {
                return true;
            }
            Logger.Warn("Not a number of megabytes: " + value);
            return false;
        }

        /// <summary>
        /// MemTotal of /proc/meminfo in bytes; 0 when it cannot be read.
        /// </summary>
        private static long TotalMemoryBytes()
        {
            try
            {
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    if (!line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string[] parts = line.Substring("MemTotal:".Length).Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                    long kilobytes;
                    if (parts.Length > 0 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out kilobytes))
                    {
                        return kilobytes * 1024;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Could not read /proc/meminfo", e);
            }
            return 0;
        }

        /// <summary>
        /// The "model name" of the first processor in /proc/cpuinfo; empty when there is none.
        /// </summary>
        private static string ProcessorModelName()
        {
            try
            {
                foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("model name", StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(colon + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Could not read /proc/cpuinfo", e);
            }
            return string.Empty;
        }

        /// <summary>
        /// The ready fixed drive whose root is the longest prefix of the data folder, else the one at the
        /// root of the file system; null when there is neither.
        /// </summary>
        private static DriveInfo DataFolderDrive()
        {
            string folder;
            try
            {
                folder = Path.GetFullPath(CommonAlvelioData.AlvelioCommonDataDirectory);
            }
            catch (Exception)
            {
                folder = Path.GetPathRoot(Environment.CurrentDirectory);
            }

            // Paths compare without regard to case only where the file system does so (Windows).
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            DriveInfo best = null;
            DriveInfo root = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                {
                    continue;
                }
                string rootPath = drive.RootDirectory.FullName;
                if (rootPath == Path.GetPathRoot(folder))
                {
                    root = drive;
                }
                string prefix = rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? rootPath : rootPath + Path.DirectorySeparatorChar;
                bool holds = string.Equals(folder, rootPath, comparison) || folder.StartsWith(prefix, comparison);
                if (holds && (best == null || rootPath.Length > best.RootDirectory.FullName.Length))
                {
                    best = drive;
                }
            }
            return best ?? root;
        }
    }
}
