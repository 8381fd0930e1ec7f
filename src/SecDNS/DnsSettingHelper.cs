/*
 * Checks and repairs the local DNS setup on Windows, tests that the resolver at the configured
 * bind address answers, and sets or checks the DNS server list on a network adapter.
 * VerifyRunningServer runs the checks in order: service and process check, then a TCP connect to
 * port 53, then real lookups. WmiSetDns writes an adapter's server list through WMI, and
 * VerifySettingInEffect compares what an adapter reports with an expected list. InterfaceBackup
 * carries an adapter's DHCP flag and name servers.
 */
namespace Agent.Core.SecDNS
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.CompilerServices;
    using System.ServiceProcess;

    using ARSoft.Tools.Net.Dns;

    using Belrabex.Utilities;
    using Belrabex.Utilities.Configuration.DebugFlags;
    using log4net;

    public class DnsSettingHelper
    {
        /// <summary>
        /// One shared logger for every static method here.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(DnsSettingHelper));
        #region Sanity checks

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PerformDnsServiceSanityCheck()
        {
            // With a debugger attached the whole check is skipped and reported as passing, so
            // nothing below runs.
            if (Debugger.IsAttached)
            {
                Log.DebugFormat("PerformDnsServiceSanityCheck always return true while debugger is attached.");
                return true;
            }

            try
            {
                using (ServiceController dnsctl = new ServiceController("DnsService"))
                {
                    // The service is only touched when it is not already Running; a running
                    // service skips straight to the DNS client step.
                    if (!dnsctl.Status.Equals(ServiceControllerStatus.Running))
                    {
                        Log.DebugFormat("DNS stauts is {0}", dnsctl.Status);

                        // A service in a pending or paused state is stopped first so that the
                        // Start below begins from Stopped.
                        if (!dnsctl.Status.Equals(ServiceControllerStatus.Stopped))
                        {
                            try
                            {
                                dnsctl.Stop();
                            }
                            catch (Exception ex)
                            {
                                Log.Debug("DNS refuses to stop. " + dnsctl.Status, ex);
                            }
                        }

                        // WaitForStatus throws if Stopped is not reached within 5 seconds, and the
                        // outer catch then makes the method return false.
                        dnsctl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                        if (!dnsctl.Status.Equals(ServiceControllerStatus.Running))
                        {
                            try
                            {
                                Log.DebugFormat("Force starting DNS from {0}", dnsctl.Status);
                                dnsctl.Start();
                            }
                            catch (Exception ex)
                            {
                                Log.Warn("DNS refuses to start. " + dnsctl.Status, ex);
                            }

                        }

                        // If the service is not Running within 5 seconds this throws as well and
                        // lands in the outer catch.
                        dnsctl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));

                        if (!dnsctl.Status.Equals(ServiceControllerStatus.Running))
                        {
                            Log.InfoFormat("{0} stoped and cannot be started. DNS currently in a terrible state. {1}", dnsctl.DisplayName, dnsctl.Status);
                            return false;
                        }
                    }
                }

                // The DNS client service is started whether or not the service above needed
                // repair; its failures are only logged.
                StartDnsClientService();

                // The result rests only on a process named dns or dnscache being present, e.g. one
                // dnscache process gives Count 1 and true.
                List<Process> ps = new List<Process>(Process.GetProcessesByName("dns"));
                ps.AddRange(Process.GetProcessesByName("dnscache"));
                if (ps.Count <= 0)
                {
                    Log.InfoFormat("No DNS local server seen on the machine. Here's the list of processes executed with path name. {0}", string.Join(Environment.NewLine, Process.GetProcesses().Select(c => c.ProcessName + " " + c.Id + " " + c.MainModule.FileName + " - " + c.StartInfo.FileName)));
                }

                return ps.Count > 0;

            }
            catch (Exception ex)
            {
                Log.Warn("DnsServiceSanityCheck failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Starts the DnsCache service if it is not Running and does not wait for it; any exception
        /// is logged as a warning and swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartDnsClientService()
        {
            using (ServiceController dnsclient = new ServiceController("DnsCache"))
            {

                try
                {
                    if (!dnsclient.Status.Equals(ServiceControllerStatus.Running))
                    {
                        Log.DebugFormat("DNS Client is {0}", dnsclient.Status);
                        dnsclient.Start();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("DNS Client service has problem.", ex);
                }
            }
        }
        /// <summary>
        /// Opens a TCP connection to port 53 on the bind address and returns whether it connected;
        /// any exception gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TestUdpConnection()
        {
            bool ret = false;
            using (var tcpclient = new System.Net.Sockets.TcpClient())
            {
                try
                {
                    tcpclient.Connect(CommonAlvelioData.SecDNS.BindAddress, 53);
                    ret = tcpclient.Connected;
                }
                catch (Exception) { }
            }
            return ret;

        }

        /// <summary>
        /// Resolves the test hostname through the bind address up to retry times and returns true
        /// on the first reply with answers. benchMarkBasis is not read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool VerifyDnsLookupWorks(int retry = 5, List<IPAddress> benchMarkBasis = null)
        {
            bool success = false;
            var sw = Stopwatch.StartNew();
            // With retry 5 this makes at most five attempts and stops early on success; retry 0 or
            // less makes none and returns false.
            for (; retry > 0; retry--)
            {
                try
                {
                    string hostname = CommonAlvelioData.SecDNS.TestDnsHostname;
                    // A new client is built on each attempt, with a query timeout of 1500 ms.
                    DnsClient dnsClient = new DnsClient(CommonAlvelioData.SecDNS.BindAddress, 1500);
                    var dnsLookup = dnsClient.Resolve(hostname);
                    TraceLookupResult(retry, dnsLookup);
                    // Any answer record counts, A, CNAME or other, so a CNAME-only reply is a
                    // success.
                    success = (dnsLookup != null && dnsLookup.AnswerRecords.Count > 0);
                    if (success)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Info(String.Concat("Resolve ", CommonAlvelioData.SecDNS.TestDnsHostname, " wait a second and retry ", retry, " more times to confirm. Established DNS server state is wrong."), ex);
                    // A failed attempt resets success so that an exception on the last attempt
                    // yields false.
                    success = false;
                }

            }

            sw.Stop();

            // The elapsed time covers all attempts and is logged only when the timing debug flag
            // is set.
            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.TimingDebugKey, () => Log.DebugFormat("Sanity check nslookup resolve {0}", sw.Elapsed));
            return success;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TraceLookupResult(int retry, DnsMessage dnsLookup)
        {
            if (dnsLookup != null)
            {
                // Placeholder 5, labelled connectId, carries the joined TXT record data; retry is
                // the count of attempts left, not the attempt number.
                Log.DebugFormat("verifyLoopupResult no.{2} --> A = {0} CNAME = {4} Dns msg {1} connectId {5} replyCode {3}", string.Join(",", dnsLookup.AnswerRecords.OfType<ARecord>().Select(c => c.Address)), CommonAlvelioData.SecDNS.TestDnsHostname, retry, dnsLookup.ReturnCode, string.Join(",", dnsLookup.AnswerRecords.OfType<CNameRecord>().Select(c => c.CanonicalName)), string.Join(" ", dnsLookup.AnswerRecords.OfType<TxtRecord>().Select(c => c.TextData)));

            }
            else
            {
                Log.DebugFormat("verifyLoopupResult no.{0} --> wrong Dns answer nothing found", retry);
            }
        }

        /// <summary>
        /// Returns false only when an adapter with this id (case-insensitive) reports DNS servers
        /// that differ from DNS in content or order, e.g. expected [a,b] against [b,a] fails. An id
        /// that matches no adapter is logged and returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool VerifySettingInEffect(string id, IEnumerable<IPAddress> DNS)
        {
            var DNSIpAddresses = DNS.ToList();
            var ni = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(c => c.Id.ToLower().Equals(id.ToLower()));
            if (ni != null)
            {
                if (!ni.GetIPProperties().DnsAddresses.SequenceEqual(DNSIpAddresses))
                {
                    Log.InfoFormat("verifyNicSetting DnsAddresses Wrong current in effect {0} expected {1}", ni.GetIPProperties().DnsAddresses.ToString(";"), DNSIpAddresses.ToString(";"));
                    return false;
                }

                return true;
            }

            Log.InfoFormat("Unknown NIC {0}", id);
            return true;

        }

        /// <summary>
        /// Sets the DNS server search order on the first IP-enabled adapter configuration whose
        /// SettingID matches id, ignoring case. It throws SetWmiDnsFailed when no adapter matches,
        /// when the call returns nothing, or when the return value is not 0 or 96.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WmiSetDns(string id, List<IPAddress> DNS, bool flushCache = true)
        {
            var networkConfigs = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var moc = networkConfigs.GetInstances();
            foreach (ManagementObject item in moc)
            {
                if (((bool)item["IPEnabled"]) && item["SettingID"].ToString().ToLower().Equals(id.ToLower()))
                {
                    var newDNS = item.GetMethodParameters("SetDNSServerSearchOrder");
                    // WMI takes the servers as an array of strings, kept in list order.
                    newDNS["DNSServerSearchOrder"] = DNS.Select(c => c.ToString()).ToArray();
                    var result = item.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                    if (result != null)
                    {
                        var returnValueObj = result["returnValue"];
                        Log.InfoFormat("Current set dns return = {0}", returnValueObj);
                        int returnvalNum = -1;
                        // A returnValue of "0" passes, "96" passes and also starts the DNS client
                        // below, and "1", a non-numeric value or null throws.
                        if (!(returnValueObj != null && int.TryParse(returnValueObj.ToString(), out returnvalNum) && (returnvalNum == 0 || returnvalNum == 96)))
                        {
                            Log.DebugFormat("Set NIC DNS failed {0} - {1}", returnValueObj, returnvalNum);
                            throw new SetWmiDnsFailed();
                        }

                        if (returnvalNum == 96)
                        {
                            Log.DebugFormat("Not authoratative yet");
                            StartDnsClientService();
                        }
                    }
                    else
                    {
                        Log.WarnFormat("Unknown WmiSetDns error");
                        throw new SetWmiDnsFailed();
                    }

                    // The cache is flushed only after the WMI call has been accepted.
                    if (flushCache)
                    {
                        DnsCacheHelper.FlushMyCache();
                    }

                    // Only the first matching adapter is changed.
                    return;
                }
            }


            Log.WarnFormat("Unknown network id {0}", id);
            throw new SetWmiDnsFailed();
        }
        #endregion

        /// <summary>
        /// Runs the three checks in order and stops at the first failure. minimal skips the TCP and
        /// lookup checks, so only the service check decides.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool VerifyRunningServer(bool minimal = false, int verifyLookupCount = 5, List<IPAddress> benchmarkServer = null)
        {
            // Nullable flags record which checks ran: null means a check was never reached because
            // an earlier one failed or threw.
            bool? isSanity = null;
            bool? udpConnectionOk = null;
            bool? dnsLookupOk = null;
            try
            {
                isSanity = PerformDnsServiceSanityCheck();
                if (!isSanity.Value)
                {
                    return false;
                }

                udpConnectionOk = minimal || TestUdpConnection();
                if (!udpConnectionOk.Value)
                {
                    return false;
                }

                dnsLookupOk = minimal || VerifyDnsLookupWorks(verifyLookupCount, benchmarkServer);
                return dnsLookupOk.Value;
            }
            finally
            {
                // The state is logged for every failure, including exceptions passing through. A
                // value of null prints as empty, e.g. a failed service check logs "SanityCheck
                // False udpConnection  dnsLookupOk ".
                bool ok = isSanity != null && isSanity.Value && udpConnectionOk != null && udpConnectionOk.Value && dnsLookupOk != null && dnsLookupOk.Value;
                if (!ok)
                {
                    Log.InfoFormat("Current state: SanityCheck {0} udpConnection {1} dnsLookupOk {2}", isSanity, udpConnectionOk, dnsLookupOk);
                }
            }
        }
    }
    /// <summary>
    /// Holds an adapter's DHCP flag and name server list; both can only be set from inside this
    /// assembly.
    /// </summary>
    public class InterfaceBackup
    {
        public bool UseDhcp { get; internal set; }

        public List<IPAddress> NameServers { get; internal set; }

        public override string ToString()
        {
            // GetHashCode is not overridden here, so the hash in the text tells instances apart
            // rather than comparing their contents.
            return String.Format("UseDhcp {0} NameServers {1} hashCode {2}", UseDhcp, String.Join(",", NameServers), GetHashCode());
        }
    }
}
