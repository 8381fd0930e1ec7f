/*
 * Checks that stats messages written through the log worker reach the backend, and that a licence
 * registration event leads to a ping. Each test starts its own backend in the constructor and
 * disposes it afterwards. What arrived is read back from uploads.log in that backend's data
 * folder. Payloads are uploaded encrypted, so each one is decrypted with the free licence's XML
 * key before its text is checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Core.Logging;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Licensing;
using Belrabex.Utilities.Logging.StatsLog;
using Xunit;

namespace Agent.Core.Tests
{
    /// <summary>
    /// Stats forwarding and pings to the upload stand-in. The licence feature is published by the test,
    /// as a registered licence would.
    /// </summary>
    public class ForwardingTests : IDisposable
    {
        private readonly Backend.BackendServer _backend;
        private readonly string _backendData;

        public ForwardingTests()
        {
            TestEnvironment.Ensure();
            _backend = TestEnvironment.StartBackend(out _backendData);
        }

        public void Dispose()
        {
            _backend.Dispose();
        }

        /// <summary>
        /// Each log line is split on tabs: field 1 is the message type and field 2 the encrypted
        /// payload. A line such as "x&lt;TAB&gt;PingEventStatsLog&lt;TAB&gt;abc" yields "abc" for
        /// the type PingEventStatsLog. If the file doesn't exist yet, nothing was uploaded and an
        /// empty array comes back.
        /// </summary>
        private string[] Uploads(string type)
        {
            var path = Path.Combine(_backendData, "uploads.log");
            return File.Exists(path)
                       ? File.ReadAllLines(path).Select(l => l.Split('\t')).Where(f => f[1] == type).Select(f => f[2]).ToArray()
                       : new string[0];
        }

        [Fact]
        public void StatsAreForwardedOnlyWhileTheFeatureIsLicensed()
        {
            var worker = LogWorker.Instance();
            var feature = new FeatureKey(Features.LOGANDALERT, FeatureAspect.LICENSE);

            BlackBoard.Instance.SetValue(feature, true);
            worker.WriteToStatsLog(new CatalogStatsMessage("agent-1", "bankers.xml.enc", "0cc175b9", "today"));
            Assert.True(TestEnvironment.WaitFor(() => Uploads("CatalogStatsMessage").Length == 1, 15));
            var sent = SecurityUtility.CreateSecurityUtilityObject(License.AlvelioFree.XmlKey).DecryptString(Uploads("CatalogStatsMessage")[0]);
            Assert.Contains("bankers.xml.enc", sent);

            BlackBoard.Instance.SetValue(feature, false);
            worker.WriteToStatsLog(new CatalogStatsMessage("agent-1", "patches.xml.enc", "92eb5ffe", "today"));
            // A dropped message raises nothing the test can wait for, so it gives the forwarder a
            // fixed four seconds and then expects only the upload from before.
            Thread.Sleep(4000);
            Assert.Single(Uploads("CatalogStatsMessage"));
        }

        [Fact]
        public void APingFollowsALicenceRegistration()
        {
            LogWorker.Instance();

            BlackBoard.Instance.SetValue(CommonAlvelioData.BlackBoard.EventKeys.LicenseRegistered,
                new LicenseReturnData {LicenseType = LicenseTypes.Bronze, ReturnCode = RegisterLicenseReturnCode.DOWNGRADE});

            Assert.True(TestEnvironment.WaitFor(() => Uploads("PingEventStatsLog").Length > 0, 15));
            var ping = SecurityUtility.CreateSecurityUtilityObject(License.AlvelioFree.XmlKey).DecryptString(Uploads("PingEventStatsLog")[0]);
            Assert.Contains(Agent.Core.Configuration.ConfigWorker.Instance.AgentId, ping);
        }
    }
}
