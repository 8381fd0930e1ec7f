// Stand-in for the maker's utility library: flushing the DNS resolver cache.
using System;

namespace Belrabex.Utilities
{
    public static class DnsCacheHelper
    {
        public static void FlushMyCache(bool force = false, TimeSpan wait = default(TimeSpan))
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
