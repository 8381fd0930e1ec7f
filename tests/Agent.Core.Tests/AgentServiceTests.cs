/*
 * Runs the agent twice on one pair of registry and data folders. Each run must start, exit with
 * code 0 on SIGTERM and log its stop, and both runs must log the same GUID as agent id.
 */
using System;
using System.Linq;
using Xunit;

namespace Agent.Core.Tests
{
    public class AgentServiceTests
    {
        public AgentServiceTests()
        {
            TestEnvironment.Ensure();
        }

        private static string RunUntilStarted(AgentProcess folders)
        {
            using (var agent = folders.Start())
            {
                agent.WaitUntilStarted();
                Assert.Equal(0, agent.Stop());
                var log = agent.LogFile();
                Assert.Contains(log, l => l.Contains("Agent stopped"));
                // Takes the text after "Agent id " on the last such log line; for example "...
                // Agent id X" yields "X".
                return log.Last(l => l.Contains("Agent id ")).Split(new[] {"Agent id "}, StringSplitOptions.None)[1];
            }
        }

        [Fact]
        public void StartKeepsItsAgentIdAcrossProcessesAndStopsOnSigterm()
        {
            var folders = new AgentProcess();

            var first = RunUntilStarted(folders);
            var second = RunUntilStarted(folders);

            Assert.True(Guid.TryParse(first, out _));
            Assert.Equal(first, second);
        }
    }
}
