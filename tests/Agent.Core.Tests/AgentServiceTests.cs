using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Agent.Core.Service;
using Xunit;

namespace Agent.Core.Tests
{
    public class AgentServiceTests
    {
        public AgentServiceTests()
        {
            TestEnvironment.Ensure();
        }

        private static string RunUntilStarted(string registry, string data)
        {
            var info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(AgentService).Assembly.CodeBase).LocalPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            info.EnvironmentVariables["AGENT_DATA_DIR"] = data;
            using (var process = Process.Start(info))
            {
                var errors = new StringBuilder();
                process.ErrorDataReceived += (sender, e) => errors.AppendLine(e.Data);
                process.BeginErrorReadLine();
                var started = Task.Run(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Agent started"))
                    {
                    }

                    return line != null;
                });

                Assert.True(started.Wait(60000) && started.Result, errors.ToString());
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }

            var log = File.ReadAllLines(Path.Combine(data, "logs", "agent.log"));
            Assert.Contains(log, l => l.Contains("Agent stopped"));
            return log.Last(l => l.Contains("Agent id ")).Split(new[] {"Agent id "}, StringSplitOptions.None)[1];
        }

        [Fact]
        public void StartKeepsItsAgentIdAcrossProcessesAndStopsOnSigterm()
        {
            var registry = TestEnvironment.NewFolder("service-registry");
            var data = TestEnvironment.NewFolder("service-data");

            var first = RunUntilStarted(registry, data);
            var second = RunUntilStarted(registry, data);

            Assert.True(Guid.TryParse(first, out _));
            Assert.Equal(first, second);
        }
    }
}
