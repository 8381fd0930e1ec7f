/*
 * Tests ConfigWorker over the registry-backed ConfigurationRegistryStorage singleton. The
 * constructor writes an empty value for every key first, so each test starts from the same stored
 * state. Every worker gets a BlackBoard of its own. The tests cover creating the agent id,
 * encrypting stored values, copying values between the board's aspects and storage, building URLs
 * from the language policy, and probing a proxy.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;
using Agent.Core.Configuration;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Configuration;
using Belrabex.Utilities.Policy;
using Xunit;
using PolicyKeys = Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys;

namespace Agent.Core.Tests
{
    public class ConfigWorkerTests
    {
        private readonly ConfigurationRegistryStorage _stored;
        private readonly SecurityUtility _security = SecurityUtility.CreateSecurityUtilityObject();

        public ConfigWorkerTests()
        {
            TestEnvironment.Ensure();
            _stored = ConfigurationRegistryStorage.Instance();
            // Loops over every member of the Keys enum, so a key added later is reset as well.
            foreach (Keys key in Enum.GetValues(typeof(Keys)))
                _stored.SaveValue(key, string.Empty);
        }

        [Fact]
        public void AgentIdIsMadeOnceAndStoredEncrypted()
        {
            var board = new BlackBoard();
            var id = new ConfigWorker(blackBoard: board).AgentId;

            Assert.True(Guid.TryParse(id, out _));
            // The stored form differs from the id, yet decrypting it gives the id back. A second
            // worker then reads that same id instead of making a new one.
            Assert.NotEqual(id, _stored.GetValue(Keys.AgentID));
            Assert.Equal(id, _security.DecryptString(_stored.GetValue(Keys.AgentID)));
            Assert.Equal(id, new ConfigWorker(blackBoard: new BlackBoard()).AgentId);
            Assert.True(board.TryGetValue(CommonAlvelioData.BlackBoard.NonPolicyKeys.AgentID, out string published));
            Assert.Equal(id, published);

            // A stored id that cannot be decrypted is left untouched when a new worker starts.
            _stored.SaveValue(Keys.AgentID, "unreadable");
            new ConfigWorker(blackBoard: new BlackBoard());
            Assert.Equal("unreadable", _stored.GetValue(Keys.AgentID));
        }

        [Fact]
        public void PlaintextFlagIsPortedToEncryptedAndSeedsThePolicy()
        {
            // A plaintext "False" is stored. After construction the stored text has changed, while
            // GetValue with true still returns "False", and the value also reaches the
            // ScanningFeature policy.
            _stored.SaveValue(Keys.ScanningFeature, "False");
            var board = new BlackBoard();

            var worker = new ConfigWorker(blackBoard: board);

            Assert.NotEqual("False", _stored.GetValue(Keys.ScanningFeature));
            Assert.Equal("False", worker.GetValue(Keys.ScanningFeature, true));
            Assert.False(new PolicyWrapper(board).Get<bool>(PolicyKeys.ScanningFeature).GetValue());
        }

        [Fact]
        public void UnreadableStoredValueLeavesThePolicyDefault()
        {
            var worker = new ConfigWorker(blackBoard: new BlackBoard());
            // "soon" is no valid frequency, so the next worker leaves UpdateInterval at its
            // default of one hour.
            worker.SetValue(Keys.UpdateAndScanFrequency, "soon", true);
            var board = new BlackBoard();

            new ConfigWorker(blackBoard: board);

            Assert.Equal(TimeSpan.FromHours(1), new PolicyWrapper(board).Get<TimeSpan>(PolicyKeys.UpdateInterval).GetValue());
        }

        [Fact]
        public void UserValueReachesRegistryEncryptedAndDefaultAspect()
        {
            var board = new BlackBoard();
            var worker = new ConfigWorker(blackBoard: board);

            // Values set on the User aspect reach storage encrypted: the interval as milliseconds
            // ("1800000") and the list joined with commas ("a,b"). They are also copied to the
            // Default aspect, and a later worker on a new board reads them back.
            board.SetValue(PolicyKeys.ScanInterval.PolicyAspect(PolicyAspect.User), TimeSpan.FromMinutes(30));
            board.SetValue(PolicyKeys.Exceptions.PolicyAspect(PolicyAspect.User), new ExceptionList {"a", "b"});

            Assert.Equal("1800000", worker.GetValue(Keys.ScanAndScanFrequency, true));
            Assert.NotEqual("1800000", _stored.GetValue(Keys.ScanAndScanFrequency));
            Assert.Equal("a,b", worker.GetValue(Keys.AgentExceptions, true));
            Assert.True(board.TryGetValue(PolicyKeys.ScanInterval.PolicyAspect(PolicyAspect.Default), out TimeSpan mirrored));
            Assert.Equal(TimeSpan.FromMinutes(30), mirrored);

            var next = new BlackBoard();
            new ConfigWorker(blackBoard: next);
            Assert.Equal(TimeSpan.FromMinutes(30), new PolicyWrapper(next).Get<TimeSpan>(PolicyKeys.ScanInterval).GetValue());
            Assert.Equal(new[] {"a", "b"}, new PolicyWrapper(next).Get<ExceptionList>(PolicyKeys.Exceptions).GetValue().ToArray());
        }

        [Fact]
        public void FeedBackUrlCarriesAnEncryptedTokenOfTheFields()
        {
            var board = new BlackBoard();
            var worker = new ConfigWorker(blackBoard: board);
            board.SetValue(PolicyKeys.Language.PolicyAspect(PolicyAspect.Policy), "da-DK");

            // The URL is FeedBackUrl filled with the two-letter language, then "?m=", then an
            // encrypted query string. That string carries language, AgentID, LicenseType and Arch.
            var url = worker.GetFeedBackUrl();

            var prefix = string.Format(CommonAlvelioData.FeedBackUrl, "da") + "?m=";
            Assert.StartsWith(prefix, url);
            var token = HttpUtility.ParseQueryString(_security.DecryptString(url.Substring(prefix.Length)));
            Assert.Equal("da-DK", token["language"]);
            Assert.Equal(worker.AgentId, token["AgentID"]);
            Assert.Equal("Bronze", token["LicenseType"]);
            Assert.Equal(new OSInfo().Arch, token["Arch"]);
        }

        [Fact]
        public void TryProxyInstallsAProxyThatAnswersAndLeavesItWhenOneDoesNot()
        {
            var worker = new ConfigWorker(blackBoard: new BlackBoard());
            var previous = WebRequest.DefaultWebProxy;
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            try
            {
                // A proxy that accepts connections yields "Default" and becomes the process-wide
                // WebRequest.DefaultWebProxy, with the default network credentials.
                Assert.Equal("Default", worker.TryProxy("127.0.0.1", port));
                var installed = WebRequest.DefaultWebProxy;
                Assert.Equal(new Uri("http://127.0.0.1:" + port + "/"), installed.GetProxy(new Uri("http://example.com/")));
                Assert.Same(CredentialCache.DefaultNetworkCredentials, installed.Credentials);

                listener.Stop();
                // A port where no connection is expected yields "Direct" and keeps the proxy
                // installed before.
                Assert.Equal("Direct", worker.TryProxy("127.0.0.1", port + 1));
                Assert.Same(installed, WebRequest.DefaultWebProxy);
            }
            finally
            {
                listener.Stop();
                // Restores the process-wide proxy so later tests are not routed through the
                // listener's address.
                WebRequest.DefaultWebProxy = previous;
            }
        }

        [Fact]
        public void UrlsFollowTheLanguagePolicy()
        {
            var board = new BlackBoard();
            var worker = new ConfigWorker(blackBoard: board);
            var language = PolicyKeys.Language.PolicyAspect(PolicyAspect.Policy);

            // "da-DK" maps to "da". With "de-DE" the manual uses "de", but the features URL falls
            // back to "x-default". An unknown language gives "en" in the feedback URL and makes
            // GetFaqUrl throw an ArgumentException.
            board.SetValue(language, "da-DK");
            Assert.Equal(string.Format(CommonAlvelioData.SupportUrl, "da"), worker.GetSupportUrl());
            Assert.Equal(string.Format(CommonAlvelioData.AlvelioFeaturesUrl, "da"), worker.GetAlvelioFeaturesUrl());

            board.SetValue(language, "de-DE");
            Assert.Equal(string.Format(CommonAlvelioData.ManualUrl, "de"), worker.GetManualUrl());
            Assert.Equal(string.Format(CommonAlvelioData.AlvelioFeaturesUrl, "x-default"), worker.GetAlvelioFeaturesUrl());

            board.SetValue(language, "no-such-language");
            Assert.StartsWith(string.Format(CommonAlvelioData.FeedBackUrl, "en") + "?m=", worker.GetFeedBackUrl());
            Assert.ThrowsAny<ArgumentException>(() => worker.GetFaqUrl());
        }
    }
}
