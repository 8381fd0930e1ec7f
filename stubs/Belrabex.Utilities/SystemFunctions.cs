// Stand-in for the maker's utility library: checks and facts about this computer.
using System;
using System.Collections.Generic;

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

        public static bool CheckOS(string name, string arch, string servicePack)
        {
            throw new NotImplementedException("issue 4");
        }

        public static List<string> GetGroups(string user, string machineName)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
