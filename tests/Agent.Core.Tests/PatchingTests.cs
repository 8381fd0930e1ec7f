/*
 * Checks that software a scan finds vulnerable is patched with scripts downloaded from the
 * backend. Each test writes shell scripts into the backend's cdn/free folder. It then builds a
 * patches catalog whose apps are identified by the PATCHDIR folder and whose patches point at
 * those scripts, serves it together with empty banker and policy files, and runs an update check
 * before scanning. Every script appends its name to trace.log, so the lines there show which
 * patches ran and in what order, while statuses are read from the current system state.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using Agent.Core.Configuration;
using Agent.Core.Downloading;
using Agent.Core.Patching;
using Agent.Core.Scanning;
using Agent.Core.Softwares;
using Agent.Core.SystemStates;
using Agent.Core.Updating;
using Backend;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Licensing;
using Belrabex.Utilities.Policy;
using BELRABEX.DownloadManager.Lib;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;
using Xunit;

namespace Agent.Core.Tests
{
    /// <summary>
    /// Patching of the software a scan finds vulnerable, with patches downloaded from the CDN stand-in.
    /// The patching licence feature is published by the test, as a registered licence would.
    /// </summary>
    public class PatchingTests : IDisposable
    {
        /// <summary>
        /// The arguments are the app id, the name (also used as the display name) and the patch XML
        /// placed under customization. The only identification is a DIRECTORY check on %PATCHDIR%,
        /// which the constructor sets to the test folder.
        /// </summary>
        private const string App = @"<app id=""{0}"" type=""VULNERABLE"" name=""{1}"" version=""1.0"" language=""en"" priority=""1"" displayname=""{1}"" displayversion=""1.0""><path regkey="""" suffix="""" /><identification><check type=""DIRECTORY"" value=""\%PATCHDIR%"" /></identification><solution><customization>{2}</customization></solution></app>";
        /// <summary>
        /// The arguments are the patch id, URL, version and MD5, and the MD5 goes into both the
        /// attribute and the checksums element. requiremd5check is on, and the single WAIT step is
        /// the command /bin/sh LocalInstaller.
        /// </summary>
        private const string Patch = @"<patch id=""{0}"" url=""{1}"" version=""{2}"" md5=""{3}"" uninstall="""" auto=""true"" requireflagging=""false"" requiremd5check=""true""><check type=""OSPLATFORM"" name=""Linux"" arch="""" servicepack="""" /><checksums><md5>{3}</md5></checksums><installparameters exitcode=""0"" /><installparams><param cmd=""WAIT"" priority=""1"">/bin/sh LocalInstaller</param></installparams></patch>";

        private readonly BackendServer _backend;
        private readonly string _backendData;
        private readonly string _served;
        private readonly string _folder;
        private readonly string _trace;

        public PatchingTests()
        {
            TestEnvironment.Ensure();
            _backend = TestEnvironment.StartBackend(out _backendData);
            _served = Directory.CreateDirectory(Path.Combine(_backendData, "cdn", "free")).FullName;
            _folder = TestEnvironment.NewFolder("patching");
            _trace = Path.Combine(_folder, "trace.log");
            // PATCHDIR feeds the catalog checks and the COPY steps. TEMP is moved into the test
            // folder so a rejected download can be looked for there. The directory constants are
            // regenerated afterwards so they reflect both variables.
            Environment.SetEnvironmentVariable("PATCHDIR", _folder);
            Environment.SetEnvironmentVariable("TEMP", Directory.CreateDirectory(Path.Combine(_folder, "temp")).FullName);
            Constants.Directories.SetValues(Constants.GenerateEnvs());
        }

        public void Dispose()
        {
            _backend.Dispose();
        }

        /// <summary>A patch script on the CDN that leaves a trace and exits with the given code.</summary>
        private string Script(string name, int exitCode, string md5 = null)
        {
            // For the name fix1.sh and exit code 0, the script is "echo fix1.sh >> '<trace>'"
            // followed by "exit 0", and the patch version is set to the script name.
            File.WriteAllText(Path.Combine(_served, name), "echo " + name + " >> '" + _trace + "'\nexit " + exitCode + "\n");
            // Without an md5 argument, the checksum of the script just written is used, so the
            // download passes its check. Passing any other value makes that check fail.
            return string.Format(Patch, Guid.NewGuid(), "http://127.0.0.1:" + TestEnvironment.BackendPort + "/cdn/free/" + name, name,
                md5 ?? SecurityUtility.CalculateChecksum(Path.Combine(_served, name)));
        }

        private void ServeCatalog(string apps)
        {
            TestEnvironment.Serve(_backendData, "patches.xml.enc", "catalog", "<application>" + apps + "</application>");
            TestEnvironment.Serve(_backendData, "bankers.xml.enc", "catalog", "<application />");
            TestEnvironment.Serve(_backendData, "policy.xml.enc", "policy", "<policy />");
            UpdateWorker.Instance.CheckForUpdate(false);
            BlackBoard.Instance.SetValue(new FeatureKey(Features.Patching, FeatureAspect.LICENSE), true);
        }

        private List<string> Traces()
        {
            return File.Exists(_trace) ? File.ReadAllLines(_trace).ToList() : new List<string>();
        }

        private static BaseSoftware.SoftwareStatus Status(string name)
        {
            return SystemStateService.Singleton.GetCurrentState().InstalledSoftwares.Single(s => s.Name == name).Status;
        }

        [Fact]
        public void VulnerableSoftwareIsPatchedInOrderAndFailuresAreKeptApart()
        {
            // Installed by its install parameters alone, without install steps.
            var unmanaged = Script("unmanaged.sh", 3).Replace(@"<installparameters exitcode=""0"" /><installparams><param cmd=""WAIT"" priority=""1"">/bin/sh LocalInstaller</param></installparams>",
                @"<installparameters exitcode=""0"">/bin/sh LocalInstaller</installparameters><installparams />");
            // A copy step whose source matches no file or folder, as in a wildcard.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "db")).FullName, "keep.bck"), "kept");
            // The step copies db\*.bck back into the db folder itself; keep.bck is checked
            // afterwards to make sure it still exists.
            var copy = Script("copy.sh", 0).Replace("<installparams>", @"<installparams><param cmd=""COPY"" priority=""1"">%PATCHDIR%\db\*.bck&gt;%PATCHDIR%\db</param>");
            // Patch Me carries two patches, Fail Me and Fail Unmanaged exit with code 3, Corrupt
            // Me has an MD5 that doesn't match its script, and Skip Me is excluded by the policy
            // below.
            ServeCatalog(string.Format(App, Guid.NewGuid(), "Patch Me", Script("fix1.sh", 0) + Script("fix2.sh", 0)) +
                          string.Format(App, Guid.NewGuid(), "Fail Me", Script("fail.sh", 3)) +
                          string.Format(App, Guid.NewGuid(), "Fail Unmanaged", unmanaged) +
                          string.Format(App, Guid.NewGuid(), "Copy Me", copy) +
                          string.Format(App, Guid.NewGuid(), "Corrupt Me", Script("corrupt.sh", 0, "0123456789abcdef0123456789abcdef")) +
                         string.Format(App, Guid.NewGuid(), "Skip Me", Script("skip.sh", 0)));
            Assert.Equal(PatchWorker.WorkerState.SLEEPING, PatchWorker.Instance.State);
            // The exception is written in lower case while the app is named Skip Me, so the test
            // expects the match to ignore case.
            BlackBoard.Instance.SetValue(PolicyKeys.Exceptions.PolicyAspect(PolicyAspect.Policy), new ExceptionList {"skip me"});
            var jobs = new List<string>();
            // Names are collected as jobs are added, so later checks can tell which downloads were
            // queued at all.
            DownloadManagerService.SubscribeOnJobAddedMethod(job => jobs.Add(job.FileDownload.Name));
            DownloadManager.Pause();

            new ScanWorker().StartScan();

            // Paused, the queued downloads can be listed and counted by software.
            var patchMe = SystemStateService.Singleton.GetCurrentState().InstalledSoftwares.Single(s => s.Name == "Patch Me");
            // Five apps give six jobs, because Patch Me queues two and Skip Me queues none.
            Assert.Equal(new[] {"copy.sh", "corrupt.sh", "fail.sh", "fix1.sh", "fix2.sh", "unmanaged.sh"}, DownloadManagerService.GetAllJobs().Select(j => j.FileDownload.Name).OrderBy(n => n));
            Assert.Equal(2, DownloadManagerService.GetDownloadCountByContext(patchMe.ID));
            DownloadManager.Resume();

            // Waits up to 60 seconds for all of these conditions to hold together, and reports the
            // traces if they never do.
            Assert.True(TestEnvironment.WaitFor(() => Traces().Contains("fix2.sh") && Status("Patch Me") == BaseSoftware.SoftwareStatus.PATCHED
                                                      && Status("Fail Me") == BaseSoftware.SoftwareStatus.FAILED && Traces().Contains("unmanaged.sh")
                                                      && Status("Copy Me") == BaseSoftware.SoftwareStatus.PATCHED, 60), string.Join(",", Traces()));
            Assert.True(TestEnvironment.WaitFor(() => Status("Fail Unmanaged") == BaseSoftware.SoftwareStatus.FAILED, 10));
            Assert.True(File.Exists(Path.Combine(_folder, "db", "keep.bck")));
            var traces = Traces();
            Assert.True(traces.IndexOf("fix1.sh") < traces.IndexOf("fix2.sh"));
            Assert.Contains("fail.sh", traces);
            Assert.Contains("corrupt.sh", jobs);
            // The corrupt download is queued but is expected to end up in TEMP renamed with a
            // .corrupted. suffix. The next line shows that it never ran.
            Assert.True(TestEnvironment.WaitFor(() => Directory.GetFiles(Path.Combine(_folder, "temp"), "corrupt.sh.corrupted.*").Length == 1, 30));
            Assert.DoesNotContain("corrupt.sh", Traces());
            Assert.DoesNotContain("skip.sh", jobs);
            // Skip Me was never queued, so it keeps the status the scan gave it.
            Assert.Equal(BaseSoftware.SoftwareStatus.VULNERABLE, Status("Skip Me"));
        }

        [Fact]
        public void ARunningBlockerPausesPatchingUntilItEnds()
        {
            // A copy of /bin/sleep under this name acts as the blocking process. The catalog lists
            // it as blockr4711.exe, so the check is expected to match it without the extension.
            var blocker = Path.Combine(_folder, "blockr4711");
            File.Copy("/bin/sleep", blocker);
            Process.Start("chmod", "+x '" + blocker + "'").WaitForExit();
            using (var running = Process.Start(blocker, "60"))
            {
                ServeCatalog(string.Format(App, Guid.NewGuid(), "Blocked App", Script("unblocked.sh", 0))
                    .Replace("<identification>", @"<conflicts><blockers><check type=""PROCESS"" name=""blockr4711.exe"" Friendlyname=""Blocker"" /></blockers></conflicts><identification>"));
                Assert.Equal(PatchWorker.WorkerState.SLEEPING, PatchWorker.Instance.State);

                new ScanWorker().StartScan();

                // While the blocker runs, the app is expected to be PAUSED and its script not to
                // have run.
                Assert.True(TestEnvironment.WaitFor(() => Status("Blocked App") == BaseSoftware.SoftwareStatus.PAUSED, 30));
                Assert.DoesNotContain("unblocked.sh", Traces());
                // The WMI stand-in polls the process list every 500 ms and reports the end of processes it has seen running.
                Thread.Sleep(1000);
                running.Kill();
                // Reaped here, as its parent would, so it leaves the process list.
                running.WaitForExit();
            }

            Assert.True(TestEnvironment.WaitFor(() => Status("Blocked App") == BaseSoftware.SoftwareStatus.PATCHED, 30));
            Assert.Contains("unblocked.sh", Traces());
        }
    }
}
