/*
 * Tracks whether patching succeeded and how many trials were made, and records in UTC when either
 * value was last assigned. Any assignment of Success or Trials refreshes LastUpdated, even if the
 * value is unchanged.
 */
using System;
using System.Runtime.CompilerServices;

namespace Agent.Core.Patching
{
    internal class PatchingHistory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PatchingHistory()
        {
            Success = false;
            Trials = 0;
            LastUpdated = DateTime.UtcNow;
        }

        private bool success;

        public bool Success
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return success;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                success = value;
                LastUpdated = DateTime.UtcNow;
            }
        }

        private int trials;

        public int Trials
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return trials;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // No range check is made, so negative counts are stored as given.
                trials = value;
                LastUpdated = DateTime.UtcNow;
            }
        }

        private DateTime lastUpdated;

        public DateTime LastUpdated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return lastUpdated;
            }

            // Only this class can set the timestamp, so it changes only in the constructor or
            // through the two setters.
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                lastUpdated = value;
            }
        }
    }
}
