using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Backend;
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BackendPort = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("AGENT_API_URL", "http://127.0.0.1:" + BackendPort + "/api/");
            Environment.SetEnvironmentVariable("AGENT_CDN_URL", "http://127.0.0.1:" + BackendPort + "/cdn/");
        }

        /// <summary>The loopback port of the backend stand-in for this run; the agent's API URL points at it.</summary>
        public static readonly int BackendPort;

        /// <summary>Starts the backend stand-in on the run's port with a data folder of its own.</summary>
        public static BackendServer StartBackend(out string dataFolder)
        {
            dataFolder = NewFolder("backend");
            var backend = new BackendServer(BackendPort, dataFolder);
            backend.Start();
            return backend;
        }

        /// <summary>Packs a plain catalog or policy into the backend's CDN folder of the free licence.</summary>
        public static void Serve(string backendData, string fileName, string kind, string plain)
        {
            var served = Directory.CreateDirectory(Path.Combine(backendData, "cdn", "free")).FullName;
            File.WriteAllBytes(Path.Combine(served, fileName), Packer.Pack(kind, System.Text.Encoding.UTF8.GetBytes(plain)));
        }

        /// <summary>Waits until the condition holds, at most the given seconds.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                System.Threading.Thread.Sleep(200);
            }

            return true;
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
