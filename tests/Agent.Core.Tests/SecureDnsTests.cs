/*
 * Integration tests drive SecDNSWorker2 through a BlackBoard: each test publishes values on the
 * board, then polls the first network adapter and its registry key until the worker has pointed
 * the adapter at the local dnsmasq server or given it back its own servers. The constructor copies
 * dnsmasq into a fresh folder and registers it as DnsService, listening only on the bind address.
 * It also clears the cached backup and the adapter's interface key, so no test inherits a backup
 * from another. Dispose stops a worker still held in _worker and kills the dnsmasq process named
 * in the pid file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Agent.Core.SecDNS;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.DNS;
using Belrabex.Utilities.Licensing;
using Belrabex.Utilities.Policy;
using Microsoft.Win32;
using Xunit;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;

namespace Agent.Core.Tests
{
    /// <summary>
    /// The secure DNS worker against the DNS server stand-in (dnsmasq run as "dns", known to the
    /// service stand-in as DnsService). The SecDNS licence feature is published by the test.
    /// </summary>
    public class SecureDnsTests : IDisposable
    {
        private readonly string _pidFile;
        /// <summary>
        /// Every test acts on this one adapter, the first that NetworkInterfaceHelper lists.
        /// </summary>
        private readonly NetworkInterface _adapter = NetworkInterfaceHelper.NetworkInterfaces().First();
        private readonly NetworkSettingsRegistryStorage _storage = new NetworkSettingsRegistryStorage();
        private readonly BlackBoard _board = new BlackBoard();
        /// <summary>
        /// Null until Enable creates it; a test that stops the worker itself sets this back to null
        /// so Dispose does not stop it a second time.
        /// </summary>
        private SecDNSWorker2 _worker;

        public SecureDnsTests()
        {
            // The call does nothing itself, but it runs TestEnvironment's static constructor
            // before any Registry access below.
            TestEnvironment.Ensure();
            var folder = TestEnvironment.NewFolder("dns");
            var dns = Path.Combine(folder, "dns");
            // The folder is new for each test, so File.Copy, which rejects an existing target,
            // never meets one.
            File.Copy("/usr/sbin/dnsmasq", dns);
            Process.Start("chmod", "+x '" + dns + "'").WaitForExit();
            _pidFile = Path.Combine(folder, "dns.pid");
            // RegisterService must return 0; dnsmasq reads no config or resolv.conf, stays in the
            // foreground, and writes the pid file that Dispose and the freeze test use.
            Assert.Equal(0, Backend.Program.RegisterService("DnsService", dns + " --keep-in-foreground --conf-file=/dev/null --no-resolv --no-poll --bind-interfaces --listen-address="
                                                                          + CommonAlvelioData.SecDNS.BindAddress + " --port=53 --pid-file=" + _pidFile));
            // The false argument makes both deletions quiet when the key is absent, as on a first
            // run.
            Registry.LocalMachine.DeleteSubKeyTree(CommonAlvelioData.SecDNS.CachedStorage, false);
            Registry.LocalMachine.DeleteSubKeyTree(CommonAlvelioData.SecDNS.Interfaces + @"\" + _adapter.Id, false);
            // Empties the adapter's WMI server list, so tests that set no servers start from none.
            DnsSettingHelper.WmiSetDns(_adapter.Id, new List<IPAddress>(), false);
        }

        public void Dispose()
        {
            if (_worker != null)
                _worker.Stop();
            // A plain kill sends SIGTERM to the dnsmasq pid read from its own file.
            if (File.Exists(_pidFile))
                Process.Start("kill", File.ReadAllText(_pidFile).Trim()).WaitForExit();
        }

        /// <summary>
        /// Gives the adapter these servers, as a user's change does: in its WMI configuration and its registry key.
        /// </summary>
        private void SetAdapterDns(params string[] servers)
        {
            // IPAddress.Parse throws on a malformed address, failing the test before any setting
            // changes.
            var list = servers.Select(IPAddress.Parse).ToList();
            DnsSettingHelper.WmiSetDns(_adapter.Id, list, false);
            _storage.SetDnsServer(_adapter.Id, list, false);
        }

        private string RegistryNameServers()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CommonAlvelioData.SecDNS.Interfaces + @"\" + _adapter.Id))
                return (string) key.GetValue(CommonAlvelioData.SecDNS.NameServersField);
        }

        private bool Running()
        {
            // False both when the board has no such key yet and when it holds false.
            return _board.TryGetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning, out bool running) && running;
        }

        /// <summary>
        /// Publishes the licence feature and waits until the worker has pointed the adapter at the server.
        /// </summary>
        private void Enable()
        {
            // The licence value is on the board before the worker exists.
            _board.SetValue(new FeatureKey(Features.SecDNS, FeatureAspect.LICENSE), true);
            // A second Enable reuses the running worker and only waits for it.
            _worker = _worker ?? new SecDNSWorker2(null, _board);
            // Both conditions are needed: the adapter pointing at the server and the worker
            // reporting that it runs, within 90 seconds.
            Assert.True(TestEnvironment.WaitFor(() => NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter) && Running(), 90));
        }

        [Fact]
        public void StaticServersAreBackedUpAndRestoredWhenThePolicyTurnsOffAndOnStop()
        {
            SetAdapterDns("10.0.0.5", "10.0.0.6");
            Enable();

            // While the worker holds the adapter, the registry lists only the bind address.
            Assert.Equal(CommonAlvelioData.SecDNS.BindAddress.ToString(), RegistryNameServers());
            var backup = _storage.CachedValue(_adapter.Id);
            Assert.False(backup.UseDhcp);
            Assert.Equal("10.0.0.5,10.0.0.6", string.Join(",", backup.NameServers));
            using (var parameters = Registry.LocalMachine.OpenSubKey(CommonAlvelioData.SecDNS.Parameters))
                Assert.Equal("10.0.0.5,10.0.0.6", parameters.GetValue(CommonAlvelioData.SecDNS.NameServersField));

            // Turning the policy off must restore the servers in both WMI and the registry without
            // stopping the worker.
            _board.SetValue(PolicyKeys.SecDNSFeature.PolicyAspect(PolicyAspect.Policy), false);
            Assert.True(TestEnvironment.WaitFor(() => !NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter), 60));
            Assert.Equal("10.0.0.5,10.0.0.6", NetworkInterfaceHelper.CurrentDnsString(_adapter));
            Assert.Equal("10.0.0.5,10.0.0.6", RegistryNameServers());

            _board.SetValue(PolicyKeys.SecDNSFeature.PolicyAspect(PolicyAspect.Policy), true);
            Enable();
            // Stopping the worker must also restore the registry value; _worker is cleared so
            // Dispose skips Stop.
            _worker.Stop();
            _worker = null;
            Assert.Equal("10.0.0.5,10.0.0.6", RegistryNameServers());
        }

        [Fact]
        public void DhcpBackupIsRestoredWhenTheLicenceFeatureIsLost()
        {
            // Recorded before the key changes, so the restored state can be compared with it.
            var ownServers = NetworkInterfaceHelper.CurrentDnsString(_adapter);
            using (var key = Registry.LocalMachine.CreateSubKey(CommonAlvelioData.SecDNS.Interfaces + @"\" + _adapter.Id))
            {
                // An empty NameServer next to a DhcpNameServer value makes the adapter look
                // DHCP-configured, which the backup must record as UseDhcp.
                key.SetValue(CommonAlvelioData.SecDNS.NameServersField, "");
                key.SetValue("DhcpNameServer", "10.0.0.7");
            }
            Enable();
            Assert.True(_storage.CachedValue(_adapter.Id).UseDhcp);

            _board.SetValue(new FeatureKey(Features.SecDNS, FeatureAspect.LICENSE), false);
            Assert.True(TestEnvironment.WaitFor(() => !NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter), 60));
            Assert.Equal(ownServers, NetworkInterfaceHelper.CurrentDnsString(_adapter));
            Assert.True(_storage.HasDnsViaDhcp(_adapter.Id));
        }

        [Fact]
        public void AdapterWithoutBackupIsResetToDhcpWhenTheLicenceFeatureIsLost()
        {
            SetAdapterDns("10.0.0.5");
            Enable();
            // Without the second argument the call throws if the key is absent, so this also
            // checks that Enable created a backup.
            Registry.LocalMachine.DeleteSubKeyTree(CommonAlvelioData.SecDNS.CachedStorage);

            _board.SetValue(new FeatureKey(Features.SecDNS, FeatureAspect.LICENSE), false);
            Assert.True(TestEnvironment.WaitFor(() => !NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter), 60));
            Assert.True(_storage.HasDnsViaDhcp(_adapter.Id));
        }

        [Fact]
        public void ServerThatStopsAnsweringIsReleasedAndRetakenWhenItAnswersAgain()
        {
            SetAdapterDns("10.0.0.5");
            // The down-count maximum is set to 0 before the worker starts.
            _board.SetValue(PolicyKeys.SecDnsDownCountMax.PolicyAspect(PolicyAspect.Policy), 0);
            Enable();

            var pid = File.ReadAllText(_pidFile).Trim();
            // SIGSTOP freezes dnsmasq without ending it, so it keeps its port but answers nothing.
            Process.Start("kill", "-STOP " + pid).WaitForExit();
            try
            {
                // On release the worker must hand back the adapter's own server and clear its
                // running flag.
                Assert.True(TestEnvironment.WaitFor(() => !NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter) && !Running(), 150));
                Assert.Equal("10.0.0.5", NetworkInterfaceHelper.CurrentDnsString(_adapter));
            }
            finally
            {
                // Resuming in finally leaves a live process for Dispose to kill even when the
                // assertions fail.
                Process.Start("kill", "-CONT " + pid).WaitForExit();
            }
            Assert.True(TestEnvironment.WaitFor(() => NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter) && Running(), 60));
        }

        [Fact]
        public void OverriddenDnsIsDetectedAndRetaken()
        {
            // Subscribing after Enable keeps the first takeover out of the list.
            Enable();
            var raised = new List<string>();
            // The handlers record only changes to true and lock the list, since the test thread
            // reads it.
            _board.Subscribe<bool>(CommonAlvelioData.BlackBoard.EventKeys.SecDNSInterfaceOverridden, (change, old, value) => { if (value) lock (raised) raised.Add("overridden"); });
            _board.Subscribe<bool>(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunningButOverridden, (change, old, value) => { if (value) lock (raised) raised.Add("runningButOverridden"); });

            // Behaves like a user setting another server while secure DNS is active.
            SetAdapterDns("10.9.9.9");
            Assert.True(TestEnvironment.WaitFor(() => NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter) && raised.Count > 0, 90));
            Assert.Equal(CommonAlvelioData.SecDNS.BindAddress.ToString(), RegistryNameServers());

            // The first override after the policy turned secure DNS on is not reported as running but overridden; a later one is.
            SetAdapterDns("10.9.9.9");
            Assert.True(TestEnvironment.WaitFor(() => { lock (raised) return raised.Contains("runningButOverridden"); }, 90));
            Assert.True(TestEnvironment.WaitFor(() => NetworkInterfaceHelper.HasSecureDnsEnabled(_adapter), 30));
        }

        [Fact]
        public void ByBindingOrderPutsBoundAdaptersFirstInTheirOrder()
        {
            // The Bind order lists B before A and omits C.
            using (var linkage = Registry.LocalMachine.CreateSubKey(CommonAlvelioData.SecDNS.TcpLinkage))
                linkage.SetValue("Bind", new[] { @"\Device\Tcpip_{BBBBBBBB-0000-0000-0000-000000000002}", @"\Device\Tcpip_{AAAAAAAA-0000-0000-0000-000000000001}" });
            try
            {
                var first = new FakeAdapter("{AAAAAAAA-0000-0000-0000-000000000001}");
                var unbound = new FakeAdapter("{CCCCCCCC-0000-0000-0000-000000000003}");
                var second = new FakeAdapter("{BBBBBBBB-0000-0000-0000-000000000002}");

                // A fresh board and null are enough here, since only ByBindingOrder is called.
                var ordered = new SecDNSWorker2(null, new BlackBoard()).ByBindingOrder(new NetworkInterface[] { first, unbound, second });

                // Bound adapters follow the Bind order, B then A, and the unbound C comes last
                // although it was passed second.
                Assert.Equal(new NetworkInterface[] { second, first, unbound }, ordered);
            }
            finally
            {
                // Removed in finally so the fake bindings never reach another test.
                Registry.LocalMachine.DeleteSubKeyTree(CommonAlvelioData.SecDNS.TcpLinkage, false);
            }
        }

        /// <summary>
        /// Only the identity members are overridden; ByBindingOrder is expected to need no more
        /// than Id.
        /// </summary>
        private class FakeAdapter : NetworkInterface
        {
            public FakeAdapter(string id)
            {
                Id = id;
            }

            public override string Id { get; }
            public override string Name => Id;
            public override string Description => Id;
            public override NetworkInterfaceType NetworkInterfaceType => NetworkInterfaceType.Ethernet;
        }
    }
}
