/*
 * Runs the agent assembly under mono as a child process, with its own registry path and data
 * folder passed through environment variables, and gathers its stdout and stderr into one buffer
 * for waits and failure messages. The parameterless constructor only makes fresh folders and
 * starts nothing. Start launches a new process on those same folders, so several runs can share
 * one registry and data folder. Tests wait for the start line, stop the agent with SIGTERM and
 * then read the log file under the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Agent.Core.Service;
using Xunit;

namespace Agent.Core.Tests
{
    /// <summary>
    /// The agent started as the start command runs it (mono Agent.Core.exe), in a child process with a
    /// registry and data folder of its own.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public AgentProcess()
        {
            Registry = TestEnvironment.NewFolder("agent-registry");
            Data = TestEnvironment.NewFolder("agent-data");
        }

        public AgentProcess(string registry, string data)
        {
            Registry = registry;
            Data = data;
            // CodeBase is a file URI, and LocalPath turns it into a file path. The path is quoted
            // so that mono receives it as one argument even if it contains spaces.
            var info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(AgentService).Assembly.CodeBase).LocalPath + "\"")
            {
                // Output redirection requires UseShellExecute to be off. Both streams feed the
                // same buffer, so Output shows them interleaved.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Points Mono's registry emulation at this run's folder, so registry values written by
            // the agent stay out of other runs.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            info.EnvironmentVariables["AGENT_DATA_DIR"] = data;
            _process = Process.Start(info);
            // The data events fire on pool threads, so each append locks the buffer that the
            // Output getter also locks. At end of stream e.Data is null, which adds an empty line.
            DataReceivedEventHandler append = (sender, e) =>
            {
                lock (_output)
                    _output.AppendLine(e.Data);
            };
            _process.OutputDataReceived += append;
            _process.ErrorDataReceived += append;
            // Asynchronous reading starts only after both handlers are attached, so no early line
            // is lost.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Registry { get; }

        public string Data { get; }

        public string Output
        {
            get
            {
                lock (_output)
                    return _output.ToString();
            }
        }

        public AgentProcess Start()
        {
            return new AgentProcess(Registry, Data);
        }

        /// <summary>Waits for the line the start logs once its workers run.</summary>
        public void WaitUntilStarted()
        {
            // The collected output becomes the failure message if "Agent started" does not appear
            // within the limit of 60.
            Assert.True(TestEnvironment.WaitFor(() => Output.Contains("Agent started"), 60), Output);
        }

        /// <summary>Sends SIGTERM and returns the exit code.</summary>
        public int Stop()
        {
            // Waits only for the kill command to finish, then allows the agent up to 30 seconds to
            // exit on its own.
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            return WaitForExit(30);
        }

        public int WaitForExit(int seconds)
        {
            // Process.WaitForExit takes milliseconds, so 30 becomes 30000.
            Assert.True(_process.WaitForExit(seconds * 1000), Output);
            return _process.ExitCode;
        }

        public string[] LogFile()
        {
            return File.ReadAllLines(Path.Combine(Data, "logs", "agent.log"));
        }

        public void Dispose()
        {
            // _process is null for instances built by the parameterless constructor, which never
            // start a process.
            if (_process != null && !_process.HasExited)
                _process.Kill();
        }
    }
}
