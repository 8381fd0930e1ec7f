using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        public SecureDnsTests()
        {
            TestEnvironment.Ensure();
            var folder = TestEnvironment.NewFolder("dns");
            var dns = Path.Combine(folder, "dns");
            File.Copy("/usr/sbin/dnsmasq", dns);
            Process.Start("chmod", "+x '" + dns + "'").WaitForExit();
            _pidFile = Path.Combine(folder, "dns.pid");
            using (var service = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\DnsService"))
                service.SetValue("ImagePath", dns + " --keep-in-foreground --conf-file=/dev/null --no-resolv --no-poll --bind-interfaces --listen-address="
                                              + CommonAlvelioData.SecDNS.BindAddress + " --port=53 --pid-file=" + _pidFile);
        }

        public void Dispose()
        {
            foreach (var process in Process.GetProcessesByName("dns"))
                process.Kill();
        }

        [Fact]
        public void EnablingPointsTheAdapterAtTheServerAndPolicyOffRestoresIt()
        {
            var adapter = NetworkInterfaceHelper.NetworkInterfaces().First();
            var before = NetworkInterfaceHelper.DnsServerList(adapter);
            var board = new BlackBoard();
            board.SetValue(new FeatureKey(Features.SecDNS, FeatureAspect.LICENSE), true);

            var worker = new SecDNSWorker2(null, board);
            try
            {
                Assert.True(TestEnvironment.WaitFor(() => NetworkInterfaceHelper.HasSecureDnsEnabled(adapter), 60));
                Assert.True(TestEnvironment.WaitFor(() => board.TryGetValue(CommonAlvelioData.BlackBoard.EventKeys.SecDNSRunning, out bool running) && running, 30));

                board.SetValue(PolicyKeys.SecDNSFeature.PolicyAspect(PolicyAspect.Policy), false);
                Assert.True(TestEnvironment.WaitFor(() => !NetworkInterfaceHelper.HasSecureDnsEnabled(adapter), 60));
                Assert.Equal(before, NetworkInterfaceHelper.DnsServerList(adapter));
            }
            finally
            {
                worker.Stop();
            }
        }
    }
}
