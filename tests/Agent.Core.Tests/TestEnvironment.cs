using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Core.Tests
{
    /// <summary>
    /// Points Mono's registry and the agent's data folder at temporary folders of this test run.
    /// Mono reads MONO_REGISTRY_PATH once, at the first registry access, so every test class calls
    /// Ensure() in its constructor.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Root, "registry")).FullName);
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        }

        public static void Ensure()
        {
        }

        /// <summary>A new empty folder under the run's root.</summary>
        public static string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
