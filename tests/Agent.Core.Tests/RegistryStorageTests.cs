/*
 * Checks that proxy settings survive a write and a read through the registry storage under the
 * local machine key. The sequence runs from an emptied key through insert, read-back, delete and
 * an insert of nulls.
 */
using System;
using Agent.Core.Configuration;
using Xunit;

namespace Agent.Core.Tests
{
    public class RegistryStorageTests
    {
        public RegistryStorageTests()
        {
            TestEnvironment.Ensure();
        }

        [Fact]
        public void ProxySettingsRoundTrip()
        {
            var storage = RegistryStorage.Instance();
            // The false argument means a missing key raises no error, so the test starts with no
            // settings stored.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\Csis\MultiThreadedDownloaderSettings\ProxySettings", false);

            var none = storage.GetProxySettings();
            // The host may come back null when nothing is stored, so null counts as empty here.
            Assert.Equal(string.Empty, none.ProxyHost ?? string.Empty);

            var created = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.True(storage.InsertProxySettings("proxy.local", "3128", "user", "secret", "DOMAIN", "HTTP", created));
            var read = storage.GetProxySettings();
            Assert.Equal("proxy.local", read.ProxyHost);
            Assert.Equal("3128", read.ProxyPort);
            Assert.Equal("user", read.ProxyUsername);
            Assert.Equal("secret", read.ProxyPwd);
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Csis\MultiThreadedDownloaderSettings\ProxySettings"))
                Assert.DoesNotContain("secret", (string) key.GetValue("PROXY_PWD"));
            Assert.Equal("DOMAIN", read.ProxyDomain);
            Assert.Equal("HTTP", read.ProxyType);
            Assert.Equal(created, read.CreateDate);

            Assert.True(storage.DeleteProxySettings());
            Assert.Equal(string.Empty, storage.GetProxySettings().ProxyHost);

            // An insert of only nulls still succeeds and reads back an empty host.
            Assert.True(storage.InsertProxySettings(null, null, null, null, null, null, created));
            Assert.Equal(string.Empty, storage.GetProxySettings().ProxyHost);
        }
    }
}
