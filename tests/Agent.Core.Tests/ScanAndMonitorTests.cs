/*
 * Checks the scanner against catalogs served by the backend, and the system monitor against this
 * machine. The constructor writes three files into a test folder and maps SCANDIR to it. The
 * helpers build catalog entries from identification checks on that folder and serve them with a
 * policy file, after which an update check loads them. Scans run with their own BlackBoard, so
 * licence and policy values set here reach only that worker, and results are read from the shared
 * system state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Agent.Core.Configuration;
using Agent.Core.Monitoring;
using Agent.Core.Scanning;
using Agent.Core.Softwares;
using Agent.Core.SystemStates;
using Agent.Core.Updating;
using Backend;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Licensing;
using Belrabex.Utilities.Policy;
using Xunit;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;

namespace Agent.Core.Tests
{
    /// <summary>
    /// The scan of catalogs fetched from the CDN stand-in, on files the test creates, and the system monitor.
    /// </summary>
    public class ScanAndMonitorTests : IDisposable
    {
        /// <summary>
        /// The arguments are the app id, type, name (also used as the display name), the
        /// identification checks and an optional solution.
        /// </summary>
        private const string App = @"<app id=""{0}"" type=""{1}"" name=""{2}"" version=""1.0"" language=""en"" priority=""1"" displayname=""{2}"" displayversion=""1.0""><path regkey="""" suffix="""" /><identification>{3}</identification>{4}</app>";
        /// <summary>
        /// A patch with auto off and no MD5 check, whose URL the vulnerable entry is expected to
        /// report.
        /// </summary>
        private const string Patch = @"<solution><customization><patch id=""{0}"" url=""http://127.0.0.1/cdn/free/fix.sh"" version=""1.1"" md5="""" uninstall="""" auto=""false"" requireflagging=""false"" requiremd5check=""false""><check type=""OSPLATFORM"" name=""Linux"" arch="""" servicepack="""" /><installparameters exitcode=""0"" /><installparams><param cmd=""WAIT"" priority=""1"">/bin/sh LocalInstaller</param></installparams></patch></customization></solution>";
        /// <summary>
        /// Directory matches because SCANDIR points at an existing folder, while Missing names a
        /// file that no test creates.
        /// </summary>
        private const string Directory = @"<check type=""DIRECTORY"" value=""\%SCANDIR%"" />";
        private const string Missing = @"<check type=""BINARY"" path=""\%SCANDIR%\missing.bin"" value=""&lt;empty&gt;"" />";

        private readonly BackendServer _backend;
        private readonly string _backendData;
        private readonly string _folder;

        public ScanAndMonitorTests()
        {
            TestEnvironment.Ensure();
            _backend = TestEnvironment.StartBackend(out _backendData);
            _folder = TestEnvironment.NewFolder("scan");
            File.WriteAllText(Path.Combine(_folder, "patched.bin"), "patched");
            File.WriteAllText(Path.Combine(_folder, "vulnerable.bin"), "vulnerable");
            File.WriteAllText(Path.Combine(_folder, "banker.bin"), "banker");
            Constants.Directories.SetValues(new Dictionary<string, string> {{"SCANDIR", _folder}});
        }

        public void Dispose()
        {
            _backend.Dispose();
        }

        private static string Entry(string type, string name, string identification, string solution = "")
        {
            return string.Format(App, Guid.NewGuid(), type, name, identification, solution);
        }

        private static string Group(string condition, params string[] checks)
        {
            // Wraps the checks in a MULTIPLE check with an AND or OR condition. With no checks it
            // gives an empty combination, which the matcher-dump test uses.
            return @"<check type=""MULTIPLE"" condition=""" + condition + @""">" + string.Concat(checks) + "</check>";
        }

        private void Serve(string fileName, string kind, string plain)
        {
            TestEnvironment.Serve(_backendData, fileName, kind, plain);
        }

        private void ServeCatalogs()
        {
            // The vulnerable entry's BINARY check carries the MD5 of vulnerable.bin, so that file
            // matches by its content.
            var md5 = SecurityUtility.CalculateChecksum(Path.Combine(_folder, "vulnerable.bin"));
            // Patched App and Vulnerable App match, and Either App matches through Directory. Both
            // App fails on Missing and Absent App never matches, which leaves three installed
            // entries.
            Serve("patches.xml.enc", "catalog", "<application>" +
                Entry("PATCHED", "Patched App", @"<check type=""BINARY"" path=""\%SCANDIR%\patched.bin"" value=""&lt;empty&gt;"" />") +
                Entry("VULNERABLE", "Vulnerable App", Group("AND", Directory, @"<check type=""BINARY"" path=""\%SCANDIR%\vulnerable.bin"" value=""" + md5 + @""" />"),
                    string.Format(Patch, Guid.NewGuid())) +
                Entry("PATCHED", "Either App", Group("OR", Missing, Directory)) +
                Entry("PATCHED", "Both App", Group("AND", Directory, Missing)) +
                Entry("VULNERABLE", "Absent App", Missing) + "</application>");
            // Only Sample Banker points at an existing file, so one detection out of two monitored
            // entries is expected.
            Serve("bankers.xml.enc", "catalog", "<application>" +
                Entry("MALWARE", "Sample Banker", @"<check type=""INFECTION"" path=""\%SCANDIR%\banker.bin"" />") +
                Entry("MALWARE", "Absent Banker", @"<check type=""INFECTION"" path=""\%SCANDIR%\absent.bin"" />") + "</application>");
            Serve("policy.xml.enc", "policy", "<policy />");
            UpdateWorker.Instance.CheckForUpdate(false);
        }

        [Fact]
        public void ScanFindsTheMatchingEntriesAndCancelsWhenOff()
        {
            ServeCatalogs();
            // A private board carrying the malware detection licence, so the policy changes below
            // stay within this scanner.
            var board = new BlackBoard();
            board.SetValue(new FeatureKey(Features.MalwareDetection, FeatureAspect.LICENSE), true);
            var scanner = new ScanWorker(board);
            var events = new List<string>();
            scanner.OnStarted += () => events.Add("started");
            scanner.OnProgressChanged += percent => events.Add(percent.ToString());
            scanner.OnCompleted += () => events.Add("completed");
            scanner.OnCancelled += () => events.Add("cancelled");

            scanner.StartScan();

            var state = SystemStateService.Singleton.GetCurrentState();
            // The events are asserted right after StartScan returns, and only 0 and 100 percent
            // are reported.
            Assert.Equal(new[] {"started", "0", "100", "completed"}, events);
            Assert.Equal(new[] {"Either App", "Patched App", "Vulnerable App"}, state.InstalledSoftwares.Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(2, state.PatchedSoftwareCount);
            Assert.Equal(1, state.VulnerableSoftwareCount);
            var vulnerable = state.InstalledSoftwares.Single(s => s.Name == "Vulnerable App");
            Assert.Equal("http://127.0.0.1/cdn/free/fix.sh", vulnerable.DownloadUrl);
            Assert.False(vulnerable.CanAutoPatch);

            var banker = Assert.Single(state.DetectedMalwares);
            Assert.Equal("Sample Banker", banker.Name);
            // The location may use backslashes, so they are turned into slashes before it is
            // compared with the real path.
            Assert.Equal(Path.Combine(_folder, "banker.bin"), banker.Location.Replace('\\', '/'));
            Assert.Equal(SecurityUtility.CalculateChecksum(Path.Combine(_folder, "banker.bin")), banker.MD5Value);
            Assert.Equal(2, state.MonitoredMalwareCount);
            // With one of the two monitored bankers detected, the score is expected to be 1/3,
            // compared to three decimals.
            Assert.Equal(1f / 3f, state.LocalThreatScore, 3);
            Assert.True(state.LastScanDate > DateTime.Now.AddMinutes(-1));

            // With malware detection turned off by policy, the second scan drops the detection,
            // and the score is expected to become 1 - 2/15, about 0.867.
            board.SetValue(PolicyKeys.MalwareDetectionFeature.PolicyAspect(PolicyAspect.Policy), false);
            events.Clear();
            scanner.StartScan();
            Assert.Empty(state.DetectedMalwares);
            Assert.Equal(1f - 2f / 15f, state.LocalThreatScore, 3);

            // With scanning itself turned off, starting a scan only reports a cancellation.
            board.SetValue(PolicyKeys.ScanningFeature.PolicyAspect(PolicyAspect.Policy), false);
            events.Clear();
            scanner.StartScan();
            Assert.Equal(new[] {"cancelled"}, events);
        }

        [Fact]
        public void ACancelledScanStopsAndLeavesTheStateAsItWas()
        {
            ServeCatalogs();
            var state = SystemStateService.Singleton.GetCurrentState();
            var lastScan = state.LastScanDate;
            var scanner = new ScanWorker(new BlackBoard());
            var events = new List<string>();
            scanner.OnProgressChanged += percent =>
            {
                events.Add(percent.ToString());
                // Cancelling from inside the first progress callback stops the scan before it
                // reaches 100 percent.
                scanner.CancelScan();
            };
            scanner.OnCancelled += () => events.Add("cancelled");
            scanner.OnCompleted += () => events.Add("completed");

            scanner.StartScan();

            Assert.Equal(new[] {"0", "cancelled"}, events);
            // A cancelled scan leaves the last scan date unchanged.
            Assert.Equal(lastScan, state.LastScanDate);
            Assert.Equal(ScanWorker.WorkerState.SLEEPING, scanner.State);
        }

        [Fact]
        public void WithTheMatcherDumpAnEmptyCombinationIsUnmatched()
        {
            // An OR of an empty AND and the Directory check. With the dump flag on, the entry is
            // expected to be found through Directory.
            Serve("patches.xml.enc", "catalog", "<application>" + Entry("PATCHED", "Dumped App", Group("OR", Group("AND"), Directory)) + "</application>");
            Serve("bankers.xml.enc", "catalog", "<application />");
            Serve("policy.xml.enc", "policy", "<policy />");
            UpdateWorker.Instance.CheckForUpdate(false);
            const string flags = @"Software\Belrabex\Agent\DebugFlags";
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(flags))
                key.SetValue(CommonAlvelioData.Registry.DumpMatcherInformation, "true");
            try
            {
                new ScanWorker(new BlackBoard()).StartScan();
            }
            finally
            {
                // The flag is removed in finally so that it doesn't stay set for later tests if
                // the scan throws.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(flags, false);
            }

            Assert.Contains("Dumped App", SystemStateService.Singleton.GetCurrentState().InstalledSoftwares.Select(s => s.Name));
        }

        [Fact]
        public void SystemMonitorReportsThisMachine()
        {
            var state = SystemStateService.Singleton.GetCurrentState();
            SystemState reported = null;
            SysMonWorker.Instance.OnSystemStateChanged += changed => reported = changed;

            SysMonWorker.Instance.GetSystemState();

            // The monitor is expected to raise its event with the very state object the service
            // holds.
            Assert.Same(state, reported);
            // Free disk space and specs are expected to be OK and HIGH on the test machine, and
            // the banker catalog's MD5 is expected to be copied into the state.
            Assert.Equal(SystemState.FreeDiskSpaceState.OK, state.DiskSpaceState);
            Assert.Equal(Agent.Core.XMLCatalogs.XmlCatalogManager.Instance.BankerXMLMD5, state.BankerXMLMD5);
            Assert.Equal(SpecsCategory.HIGH, state.SpecsCategory);
        }
    }
}
