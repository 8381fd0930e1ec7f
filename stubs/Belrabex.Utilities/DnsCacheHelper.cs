// Stand-in for the maker's utility library: flushing the DNS resolver cache.
using System;
using log4net;

namespace Belrabex.Utilities
{
    public static class DnsCacheHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DnsCacheHelper));

        /// <summary>
        /// This machine keeps no resolver cache of the agent's, so there is nothing to flush: the request is
        /// only logged.
        /// </summary>
        public static void FlushMyCache(bool force = false, TimeSpan wait = default(TimeSpan))
        {
            Logger.DebugFormat("DNS cache flush requested (force {0}, wait {1}): no resolver cache to flush", force, wait);
        }
    }
}
