/*
 * Drives the update worker singleton against a local backend whose served files live under
 * cdn/free in the backend's data folder. The constructor serves two catalogs without patches and
 * an empty policy, and each test replaces the file it needs before calling CheckForUpdate. Results
 * are read back from the catalog manager's state, the software and patch table, the update events
 * and the backend's requests.log. The policy tests feed the fetched policy through a PolicyWorker
 * into a BlackBoard and watch it through a PolicyWrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Agent.Core.Policy;
using Agent.Core.Softwares;
using Agent.Core.SystemStates;
using Agent.Core.Updating;
using Agent.Core.XMLCatalogs;
using Backend;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Policy;
using Xunit;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;

namespace Agent.Core.Tests
{
    /// <summary>
    /// Catalog updates and the policy, fetched from the CDN stand-in.
    /// </summary>
    public class CatalogAndPolicyTests : IDisposable
    {
        /// <summary>
        /// The format slots are {0} for the patch id, {1} for the check elements placed before
        /// installparameters, and {2} for the version that TabledPatches reports back.
        /// </summary>
        private const string Patch = @"<patch id=""{0}"" url=""http://127.0.0.1/cdn/free/p.sh"" version=""{2}"" md5="""" uninstall="""" auto=""true"" requireflagging=""false"" requiremd5check=""false"">{1}<installparameters exitcode=""0"" /><installparams><param cmd=""WAIT"" priority=""1"">/bin/sh LocalInstaller</param></installparams></patch>";
        private const string Linux = @"<check type=""OSPLATFORM"" name=""Linux"" arch="""" servicepack="""" />";
        private const string WindowsXp = @"<check type=""OSPLATFORM"" name=""Windows XP"" arch="""" servicepack="""" />";

        private readonly BackendServer _backend;
        private readonly string _backendData;
        private readonly string _served;

        public CatalogAndPolicyTests()
        {
            TestEnvironment.Ensure();
            _backend = TestEnvironment.StartBackend(out _backendData);
            _served = Directory.CreateDirectory(Path.Combine(_backendData, "cdn", "free")).FullName;
            Serve("bankers.xml.enc", "catalog", Catalog());
            Serve("patches.xml.enc", "catalog", Catalog());
            Serve("policy.xml.enc", "policy", "<policy />");
        }

        public void Dispose()
        {
            _backend.Dispose();
        }

        private static string Catalog(params string[] patches)
        {
            // Builds one application with a fixed id. The given patch elements are concatenated
            // inside customization; with no arguments the catalog has no patches.
            return @"<application numApp=""1""><app id=""a6843702-0cdf-46bd-83ad-3f701ae89e48"" type=""VULNERABLE"" name=""SampleApp"" version=""1.0"" language=""en"" priority=""1"" displayname=""Sample App"" displayversion=""1.0""><path regkey="""" suffix="""" /><identification><check type=""DIRECTORY"" value=""\%AGENT_TEST_NO_SUCH_DIR%"" /></identification><solution><customization>"
                   + string.Concat(patches) + "</customization></solution></app></application>";
        }

        /// <summary>
        /// Wraps the checks in a check element of type AND whose condition attribute is passed in;
        /// the tests use "AND" and "OR".
        /// </summary>
        private static string Group(string condition, params string[] checks)
        {
            return @"<check type=""AND"" condition=""" + condition + @""">" + string.Concat(checks) + "</check>";
        }

        private void Serve(string fileName, string kind, string plain)
        {
            TestEnvironment.Serve(_backendData, fileName, kind, plain);
        }

        private static string[] TabledPatches()
        {
            // Single fails unless exactly one software entry matches the name.
            var software = SoftwarePatchesService.Singleton.GetSoftwaresByName("sample app").Single();
            return SoftwarePatchesService.Singleton.GetPatchesBySoftware(software).Select(p => p.Version).ToArray();
        }

        private string LastStatus(string fileName)
        {
            // Each requests.log line is tab-separated. The third field of the last line naming the
            // file is the HTTP status of its latest request.
            return File.ReadAllLines(Path.Combine(_backendData, "requests.log")).Last(l => l.Contains(fileName)).Split('\t')[2];
        }

        [Fact]
        public void CatalogsAreFetchedVerifiedAndTheirPatchesTabled()
        {
            var updated = 0;
            UpdateWorker.Instance.OnXMLCatalogUpdated += notifyUser => updated++;
            Serve("patches.xml.enc", "catalog", Catalog(
                string.Format(Patch, Guid.NewGuid(), Linux, "1.1"),
                string.Format(Patch, Guid.NewGuid(), WindowsXp, "1.2"),
                string.Format(Patch, Guid.NewGuid(), Group("AND", Linux, WindowsXp), "1.3"),
                string.Format(Patch, Guid.NewGuid(), Group("OR", WindowsXp, Linux), "1.4")));

            // Of the four patches, only 1.1 (Linux) and 1.4 (XP or Linux) end up in the table on
            // the host these tests expect. 1.2 needs XP, and 1.3 needs both platforms at once.
            UpdateWorker.Instance.CheckForUpdate(false);
            Assert.Equal(XmlCatalogManager.State.Different, XmlCatalogManager.Instance.PatchCatalogState);
            Assert.Equal(1, updated);
            Assert.Equal(new[] {"1.1", "1.4"}, TabledPatches());
            Assert.True(File.Exists(Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, "patches.xml.enc")));
            Assert.True(SystemStateService.Singleton.GetCurrentState().LastUpdateDate > DateTime.Now.AddMinutes(-1));

            // The served file is unchanged, so the backend answers 304, the state is Identical and
            // no further update event is raised.
            UpdateWorker.Instance.CheckForUpdate(false);
            Assert.Equal(XmlCatalogManager.State.Identical, XmlCatalogManager.Instance.PatchCatalogState);
            Assert.Equal("304", LastStatus("patches.xml.enc"));
            Assert.Equal(1, updated);

            // New content makes the state Different again. The table then holds only 2.0, so the
            // earlier patches are replaced rather than added to.
            Serve("patches.xml.enc", "catalog", Catalog(string.Format(Patch, Guid.NewGuid(), Linux, "2.0")));
            UpdateWorker.Instance.CheckForUpdate(false);
            Assert.Equal(XmlCatalogManager.State.Different, XmlCatalogManager.Instance.PatchCatalogState);
            Assert.Equal(new[] {"2.0"}, TabledPatches());

            // Packs the catalog as ASCII text and rewrites its first character to a different one
            // ('A' or 'B'), writing it directly into the served folder so the signature check
            // fails.
            var tampered = Encoding.ASCII.GetString(Packer.Pack("catalog", Encoding.UTF8.GetBytes(Catalog())));
            File.WriteAllText(Path.Combine(_served, "patches.xml.enc"), (tampered[0] == 'A' ? "B" : "A") + tampered.Substring(1));
            UpdateWorker.Instance.CheckForUpdate(false);
            Assert.Equal(XmlCatalogManager.State.InvalidSignature, XmlCatalogManager.Instance.PatchCatalogState);
            // The tags of a file that failed its check are not kept, so each try fetches it in full.
            Assert.Equal("200", LastStatus("patches.xml.enc"));
        }

        [Fact]
        public void ACheckThatCannotReadACatalogIsReportedWhenTheUserIsToBeNotified()
        {
            var reported = new List<bool>();
            OnUpdateException report = notifyUser => reported.Add(notifyUser);
            UpdateWorker.Instance.OnUpdateException += report;
            try
            {
                // Deletes both the served and the local bankers catalog, leaving no copy to read.
                // Only the check made with true must raise OnUpdateException, so the list holds a
                // single true.
                File.Delete(Path.Combine(_served, "bankers.xml.enc"));
                File.Delete(Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, "bankers.xml.enc"));
                UpdateWorker.Instance.CheckForUpdate(false);
                UpdateWorker.Instance.CheckForUpdate(true);
                Assert.Equal(new[] {true}, reported);
            }
            finally
            {
                UpdateWorker.Instance.OnUpdateException -= report;
                // A catalog the stored ETag does not name, so the next check downloads it again.
                Serve("bankers.xml.enc", "catalog", Catalog() + "<!-- " + Guid.NewGuid() + " -->");
                // Fetches the catalog again so that a local copy exists for the other tests.
                UpdateWorker.Instance.CheckForUpdate(false);
            }
        }

        [Fact]
        public void PolicyReachesTheBlackboardForTheUsersGroups()
        {
            // ScanInterval is scoped to a group of the current user and applies.
            // PingRescheduleInterval is scoped to "no-such-group" and does not, so it keeps its
            // default of 5 minutes.
            var group = SystemFunctions.GetGroups(SystemFunctions.GetExplorerUser(), Environment.MachineName).First();
            Serve("policy.xml.enc", "policy",
                @"<policy><setting key=""ScanningFeature"" value=""false"" /><setting key=""ScanInterval"" value=""1800000"" groups=""" + group +
                @""" /><setting key=""PingRescheduleInterval"" value=""60000"" groups=""no-such-group"" /></policy>");
            var board = new BlackBoard();
            var policies = new PolicyWrapper(board);
            var scanning = new List<bool>();
            policies.Get<bool>(PolicyKeys.ScanningFeature).Subscribe((sender, e) => scanning.Add(e.PolicySetting.GetValue()));
            var worker = new PolicyWorker(UpdateWorker.Instance, board);

            worker.Start();
            Assert.Equal(new[] {true, false}, scanning);
            // 1800000 ms in the policy is 30 minutes.
            Assert.Equal(TimeSpan.FromMinutes(30), policies.Get<TimeSpan>(PolicyKeys.ScanInterval).GetValue());
            Assert.Equal(TimeSpan.FromMinutes(5), policies.Get<TimeSpan>(PolicyKeys.PingRescheduleInterval).GetValue());

            Serve("policy.xml.enc", "policy", @"<policy><setting key=""ScanningFeature"" value=""true"" /></policy>");
            // The running worker receives the new policy through the update worker's next check,
            // adding true to the list.
            UpdateWorker.Instance.CheckForUpdate(false);
            Assert.Equal(new[] {true, false, true}, scanning);

            // A change of the groups reapplies the updated policy, not the one read at the start.
            typeof(PolicyWorker).GetField("_userGroups", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(worker, new List<string>());
            // The timer handler is invoked with a null state after the cached groups were emptied,
            // so the worker sees a change of groups.
            typeof(PolicyWorker).GetMethod("OnGroupMembershipTimerElapsed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(worker, new object[] {null});
            // No new entry is recorded, because reapplying the latest policy leaves
            // ScanningFeature at true.
            Assert.Equal(new[] {true, false, true}, scanning);
            worker.Stop();
        }

        [Fact]
        public void AStoppedPolicyWorkerNoLongerFollowsTheRefreshInterval()
        {
            var board = new BlackBoard();
            var worker = new PolicyWorker(UpdateWorker.Instance, board);
            var timer = typeof(PolicyWorker).GetField("_groupMembershipTimer", BindingFlags.Instance | BindingFlags.NonPublic);
            worker.Start();
            worker.Stop();
            var stopped = timer.GetValue(worker);

            // The interval changes only after Stop. Assert.Same then shows that the stopped worker
            // kept its timer object instead of building a new one.
            board.SetValue(PolicyKeys.RefreshGroupMembershipInterval.PolicyAspect(PolicyAspect.Policy), TimeSpan.FromMinutes(5));

            Assert.Same(stopped, timer.GetValue(worker));
        }
    }
}
