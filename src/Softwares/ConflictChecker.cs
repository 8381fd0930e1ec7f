using System.Collections.Generic;
using System.IO;
using Agent.Core.Common;
using log4net;
using Belrabex.Utilities;

namespace Agent.Core.Softwares
{
    /// <summary>
    /// Instances of this class are used to check if a conflicting application is running.
    /// 
    /// The check looks at a mutex, a directory, running processes and files.
    /// </summary>
    public class ConflictChecker
    {
        public string dirName; // relative to /Program Files/
        public List<string> fileNames;  //e.g. passconfig.exe, NeroCheckAssistant.exe
        public string mutexName;
        public Dictionary<string, string> processNames; // Map of process name -> friendly name.
        public string FriendlyName; // The friendly name of the conflict application (For logging purposes)

        /// <summary>
        /// Default constructor. Once an object is created,
        /// you must assign a value to dirName, mutexName, or processName
        /// </summary>
        public ConflictChecker()
        {
            // Fields start empty rather than null, and each check treats an empty value as not
            // configured.
            dirName = string.Empty;
            mutexName = string.Empty;
            FriendlyName = string.Empty;
            fileNames = new List<string>();
            processNames = new Dictionary<string, string>();
        }

        /// <summary>
        /// Checks whether a conflicting application is present or running and lists the conflicting
        /// processes and files that were found.
        /// </summary>
        /// <returns>TRUE, if conflict exists,FALSE otherwise</returns>

        public bool IsRunning(out List<string> conflictingAppNames)
        {
            // Stages run in the order mutex, directory, processes, files, and each runs only while
            // nothing has been found. Only the process and file stages fill conflictingAppNames,
            // so a hit on the mutex or directory returns true with an empty list.
            var result = IsMutexRunning(mutexName);

            // Assigned on every path, so the out list is never null.
            conflictingAppNames = new List<string>();

            if (!result)
            {
                result = IsDirPresent(dirName);
            }

            if (!result && (processNames != null) && (processNames.Count > 0))
            {
                // Every process is checked rather than stopping at the first hit, so all running
                // friendly names are listed. isOneRunning keeps the result true when a later
                // process is not running.
                var isOneRunning = false;
                foreach (var entry in processNames)
                {
                    result = IsProcessRunning(entry.Key);
                    if (result)
                    {
                        conflictingAppNames.Add(entry.Value);
                        isOneRunning = true;
                    }
                }
                result = isOneRunning;
                
            }

            // Every listed file must exist for a conflict. The loop stops with false at the first
            // missing file, but names of files found before it stay in the list.
            if (!result && (fileNames != null) && (fileNames.Count > 0))
            {
                foreach (string fileName in fileNames)
                {
                    result = IO.FileExists(fileName);
                    if (!result)
                    {
                        break;
                    }

                    // A file name is listed once even if it repeats in fileNames.
                    if (!conflictingAppNames.Contains(fileName))
                        conflictingAppNames.Add(fileName);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true, if the mutex described by the input parameter is running
        /// </summary>
        /// <param name="mutexName">the mutex to search for</param>
        private static bool IsMutexRunning(string mutexName)
        {
            string location;
            // An empty or null mutex name counts as not running, and CheckMutex is not called.
            return !string.IsNullOrEmpty(mutexName) && SystemFunctions.CheckMutex(mutexName, out location);
        }

        /// <summary>
        /// Returns true if the process described by the input parameter is running.
        /// </summary>
        /// <param name="processName"> the process to check for</param>
        private static bool IsProcessRunning(string processName)
        {
            return !string.IsNullOrEmpty(processName) && SystemFunctions.IsProcessRunning(processName);
        }

        /// <summary>
        /// Checks for a directory matching the given path whose files are locked by a running application.
        /// </summary>
        private static bool IsDirPresent(string name)
        {
            // Reports true only when a file in a matching subdirectory cannot be opened
            // exclusively.
            bool isPresent = false;

            if (!string.IsNullOrEmpty(name))
            {
                // After parsing, the last path segment becomes appDirName and the rest becomes the
                // folder whose subdirectories are searched. A parsed path with no backslash makes
                // Substring(0, -1) throw out of IsRunning.
                name = IO.GetParsedPath(name);
                string appDirName = name.Substring(name.LastIndexOf(@"\") + 1);
                name = name.Substring(0, name.LastIndexOf(@"\"));
                    
                if (Directory.Exists(name))
                {
                    string[] dirs = Directory.GetDirectories(name);
                    foreach (string dir in dirs)
                    {
                        if (dir.IndexOf(appDirName) != -1)
                        {
                            // Verify that the files exist in the directory
                            string[] files = Directory.GetFiles(dir);
                            foreach (string file in files)
                            {
                                try
                                {
                                    // FileShare.None fails with an IOException while another
                                    // process holds the file open, and that failure is what marks
                                    // the application as running.
                                    using (FileStream stream = File.Open(file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                                    {
                                        stream.Close();
                                    }
                                }
                                catch (IOException)
                                {
                                    isPresent = true; // Threads are running
                                    break;
                                }
                            }
                            // Only the first matching subdirectory is examined.
                            break;
                        }
                    }
                }
            }
            return isPresent;
        }
    }
}
