// Stand-in for the maker's utility library: proxy reachability checks.
using System;
using System.Net;
using System.Net.Sockets;

namespace Belrabex.Utilities
{
    public static class ProxyUtilities
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// True when a TCP connection to host:port succeeds within a few seconds.
        /// </summary>
        public static bool TryDefaultCredentials(string host, int port)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    return client.ConnectAsync(host, port).Wait(ConnectTimeout) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when a default proxy is configured for web requests.
        /// </summary>
        public static bool UseDirectCredentials()
        {
            return WebRequest.DefaultWebProxy != null;
        }
    }
}
