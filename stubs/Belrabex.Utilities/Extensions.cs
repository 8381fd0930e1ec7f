// Stand-in for the maker's utility library: extension methods and a web client with a timeout.
using System;
using System.Collections.Generic;
using System.Net;
using Belrabex.Utilities.Configuration.DebugFlags;
using log4net;

namespace Belrabex.Utilities
{
    public static class Extensions
    {
        private const int WebRequestTimeoutMilliseconds = 60000;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(Extensions));

        /// <summary>
        /// Logs how the URL's host resolves.
        /// </summary>
        public static void DebugDnsInfo(this string url)
        {
            DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.ClientDnsResolveDebugFlag, () =>
            {
                try
                {
                    var host = new Uri(url).Host;
                    Logger.DebugFormat("{0} resolves to {1}", host, Dns.GetHostAddresses(host).ToString(", "));
                }
                catch (Exception e)
                {
                    Logger.Debug("Could not resolve the host of " + url, e);
                }
            });
        }

        /// <summary>
        /// Joins the items with the separator.
        /// </summary>
        public static string ToString<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }

        /// <summary>
        /// A request for the URL through the given proxy (the default proxy when null), timing out after a minute.
        /// </summary>
        public static HttpWebRequest ToWebReq(this string url, IWebProxy proxy)
        {
            var request = (HttpWebRequest) WebRequest.Create(url);
            if (proxy != null)
            {
                request.Proxy = proxy;
            }
            request.Timeout = WebRequestTimeoutMilliseconds;
            return request;
        }

        /// <summary>
        /// A WebClient whose requests time out after the given number of milliseconds.
        /// </summary>
        public class WebDownload : WebClient
        {
            private readonly int timeout;

            public WebDownload(int timeoutMilliseconds)
            {
                timeout = timeoutMilliseconds;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = timeout;
                }
                return request;
            }
        }
    }
}
