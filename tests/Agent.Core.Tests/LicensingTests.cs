/*
 * Checks licence registration by running the agent as its own process against a backend that
 * writes each licence request to requests.log. A key placed in the agent's data folder is sent
 * while the agent starts. The agent's output, the request log and the SQLite log store in the data
 * folder then show how the refusal was handled, both for the normal key file and for the strict
 * one.
 */
using System;
using System.IO;
using System.Linq;
using Agent.Core.Logging;
using Belrabex.Utilities;
using Xunit;

namespace Agent.Core.Tests
{
    /// <summary>
    /// Licence registration through the start, against the licence server stand-in, which refuses
    /// every key.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        private readonly Backend.BackendServer _backend;
        private readonly string _backendData;

        public LicensingTests()
        {
            TestEnvironment.Ensure();
            _backend = TestEnvironment.StartBackend(out _backendData);
        }

        public void Dispose()
        {
            _backend.Dispose();
        }

        private string LicenceRequests()
        {
            var path = Path.Combine(_backendData, "requests.log");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        [Fact]
        public void RefusedKeyKeepsTheFreeLicenceAndEmptyKeyDowngrades()
        {
            var folders = new AgentProcess();
            File.WriteAllText(Path.Combine(folders.Data, "license-key-file"), "KEY-123");

            using (var agent = folders.Start())
            {
                agent.WaitUntilStarted();
                Assert.Contains("key=KEY-123", LicenceRequests());
                Assert.Contains("Registration code [INVALID_KEY]", agent.Output);
                Assert.Contains("Licence type Bronze", agent.Output);
                // The key file is expected to be removed once it has been read, so writing it
                // again below is picked up as a new registration.
                Assert.False(File.Exists(Path.Combine(folders.Data, "license-key-file")));

                File.WriteAllText(Path.Combine(folders.Data, "license-key-file"), string.Empty);
                // An empty key is expected to bring a downgrade while the agent keeps running. The
                // wait allows up to 30 seconds, and the agent output is passed as the failure
                // message.
                Assert.True(TestEnvironment.WaitFor(() => agent.Output.Contains("Registration code [DOWNGRADE]"), 30), agent.Output);
                Assert.Equal(0, agent.Stop());
            }

            var security = SecurityUtility.CreateSecurityUtilityObject();
            var events = new SQLiteLogStorage("Data Source=" + Path.Combine(folders.Data, "logs.dat")).GetAllLogs();
            // Resource keys are stored encrypted, so each one is decrypted with the default
            // security object before the comparison.
            Assert.Contains(events, e => e.Category == LogCategory.USER_STATS && security.DecryptString(e.ActionResourceKey) == "Invalid license key");
        }

        [Fact]
        public void StrictModeWithARefusedKeyEndsTheProcess()
        {
            var folders = new AgentProcess();
            File.WriteAllText(Path.Combine(folders.Data, "strict-license-key-file"), "KEY-456");

            using (var agent = folders.Start())
            {
                Assert.Equal(255, agent.WaitForExit(90));
                Assert.DoesNotContain("Agent started", agent.Output);
                // Each line of the request log that carries the key counts as one registration
                // attempt. The test expects six attempts before the process ends with code 255.
                Assert.Equal(6, LicenceRequests().Split('\n').Count(l => l.Contains("key=KEY-456")));
            }
        }
    }
}
