// Stand-in for the maker's utility library: version strings of the running agent.
using System.Diagnostics;
using System.Reflection;

namespace Belrabex.Utilities
{
    public class AgentInfo
    {
        /// <summary>
        /// Assembly version of the entry assembly (this library's when there is none).
        /// </summary>
        public string Version
        {
            get { return AgentAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// File version of the entry assembly, or its assembly version when it has none.
        /// </summary>
        public static string FileVersion
        {
            get
            {
                Assembly assembly = AgentAssembly();
                if (!string.IsNullOrEmpty(assembly.Location))
                {
                    string fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
                    if (!string.IsNullOrEmpty(fileVersion))
                    {
                        return fileVersion;
                    }
                }
                return assembly.GetName().Version.ToString();
            }
        }

        private static Assembly AgentAssembly()
        {
            return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        }
    }
}
