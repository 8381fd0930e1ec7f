// Stand-in for the maker's utility library: checks and facts about this computer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;

namespace Belrabex.Utilities
{
    public static class SystemFunctions
    {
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

        public static bool CheckCPU(string value)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool CheckRAM(string value)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool CheckDiskSpace(string value)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool CheckMutex(string mutexName, out string location)
        {
            throw new NotImplementedException("issue 5");
        }

        public static bool IsProcessRunning(string processName)
        {
            throw new NotImplementedException("issue 5");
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
            ILog logger = LogManager.GetLogger(typeof(SystemFunctions));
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
                        logger.Warn("Looking up the groups of " + user + " timed out");
                        process.Kill();
                        return groups;
                    }
                    if (process.ExitCode != 0)
                    {
                        logger.Warn("Looking up the groups of " + user + " failed with exit code " + process.ExitCode);
                        return groups;
                    }
                    groups.AddRange(output.Result.Split(new[] {' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception e)
            {
                logger.Warn("Could not look up the groups of " + user, e);
            }
            return groups;
        }
    }
}
