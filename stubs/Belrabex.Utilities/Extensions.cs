// Stand-in for the maker's utility library: extension methods and a web client with a timeout.
using System;
using System.Collections.Generic;
using System.Net;

namespace Belrabex.Utilities
{
    public static class Extensions
    {
        /// <summary>
        /// Logs how the URL's host resolves.
        /// </summary>
        public static void DebugDnsInfo(this string url)
        {
            throw new NotImplementedException("issue 3");
        }

        /// <summary>
        /// Joins the items with the separator.
        /// </summary>
        public static string ToString<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items);
        }

        public static HttpWebRequest ToWebReq(this string url, IWebProxy proxy)
        {
            throw new NotImplementedException("issue 4");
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
