// Stand-in for the service control manager (System.ServiceProcess): one installed service.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// Controls the service of the given name: reads its state, starts and stops it. A service is known, as
    /// on Windows, by the registry key HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt; with the value
    /// ImagePath: the command line of its program (the executable's path, in double quotes when it holds
    /// spaces, then any arguments). The service is Running while a process of that executable runs (found
    /// by its file name among the processes of this machine) and Stopped otherwise. Status, Start and Stop
    /// of a service without that entry throw InvalidOperationException.
    /// </summary>
    public class ServiceController : IDisposable
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private const int PollIntervalMilliseconds = 250;

        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public string DisplayName
        {
            get { return name; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                List<Process> processes = ImageProcesses(Executable());
                bool running = processes.Count > 0;
                processes.ForEach(p => p.Dispose());
                return running ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Launches the image with its arguments; throws when it already runs or cannot be launched.
        /// </summary>
        public void Start()
        {
            string arguments;
            string executable = Executable(out arguments);
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot start service " + name + ": it is already running.");
            }
            try
            {
                var startInfo = new ProcessStartInfo(executable, arguments) {UseShellExecute = false};
                using (Process.Start(startInfo))
                {
                }
            }
            catch (Win32Exception e)
            {
                throw new InvalidOperationException("Cannot start service " + name + ".", e);
            }
        }

        /// <summary>
        /// Ends every process of the image; throws when none runs.
        /// </summary>
        public void Stop()
        {
            List<Process> processes = ImageProcesses(Executable());
            if (processes.Count == 0)
            {
                throw new InvalidOperationException("Cannot stop service " + name + ": it is not running.");
            }
            foreach (Process process in processes)
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // Ended meanwhile.
                }
                catch (Win32Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Waits until the service reaches the status; throws when the timeout runs out.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (stopwatch.Elapsed >= timeout)
                {
                    throw new TimeoutException("Service " + name + " did not reach " + desiredStatus + " in time.");
                }
                Thread.Sleep(PollIntervalMilliseconds);
            }
        }

        public void Dispose()
        {
        }

        private string Executable()
        {
            string arguments;
            return Executable(out arguments);
        }

        /// <summary>
        /// The executable and arguments of the service's ImagePath.
        /// </summary>
        private string Executable(out string arguments)
        {
            string imagePath = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
            {
                if (key != null)
                {
                    imagePath = key.GetValue("ImagePath") as string;
                }
            }
            imagePath = imagePath == null ? string.Empty : imagePath.Trim();
            if (imagePath.Length == 0)
            {
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }

            int end;
            string executable;
            if (imagePath[0] == '"')
            {
                end = imagePath.IndexOf('"', 1);
                if (end < 0)
                {
                    end = imagePath.Length;
                }
                executable = imagePath.Substring(1, end - 1);
                end = Math.Min(end + 1, imagePath.Length);
            }
            else
            {
                end = imagePath.IndexOfAny(new[] {' ', '\t'});
                if (end < 0)
                {
                    end = imagePath.Length;
                }
                executable = imagePath.Substring(0, end);
            }
            arguments = imagePath.Substring(end).Trim();
            return executable;
        }

        /// <summary>
        /// The processes of this machine named like the executable's file name (with or without its
        /// extension, as Windows names them).
        /// </summary>
        private static List<Process> ImageProcesses(string executable)
        {
            string fileName = Path.GetFileName(executable);
            string bareName = Path.GetFileNameWithoutExtension(executable);
            var found = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                string processName = null;
                try
                {
                    processName = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                }

                if (processName != null && (processName == fileName || processName == bareName))
                {
                    found.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }
            return found;
        }
    }
}
