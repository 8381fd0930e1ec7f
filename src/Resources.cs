/*
 * Exposes three fixed strings through read-only getters that return literals, so every read yields
 * the same value and nothing is loaded from a resource file.
 */
namespace Agent.Core
{
    /// <summary>
    /// Text resources of the agent.
    /// </summary>
    internal static class Resources
    {
        internal static string Constants_GenerateEnvs_windows7
        {
            get { return "windows 7"; }
        }

        internal static string Constants_GenerateEnvs_windowsvista
        {
            get { return "windows vista"; }
        }

        internal static string Constants_Literals_Quicktime
        {
            get { return "QuickTime"; }
        }
    }
}
