/*
 * Holds fixed message texts as compile-time string constants.
 */
namespace Agent.Core.Scanning
{
    /// <summary>
    /// Messages of the scan worker, used as log resource keys and log4net messages.
    /// </summary>
    public static class ScanningMessages
    {
        /// <summary>
        /// Const values are copied into every assembly that uses them when that assembly is
        /// compiled, so a changed text reaches callers only after they are rebuilt.
        /// </summary>
        public const string SCAN_STARTED = "Scan started";
        public const string SCAN_FAILED_REASON = "Scan failed";
        public const string EXCEPTION_SCANNING = "Exception while scanning an application";
        public const string COULD_NOT_UPDATE_INVENTORY = "Could not update the software inventory";
        public const string EXCEPTION_FIRING_STARTED = "Exception while firing the scan started event";
        public const string EXCEPTION_FIRING_PROGRESS = "Exception while firing the scan progress event";
        public const string EXCEPTION_FIRING_COMPLETED = "Exception while firing the scan completed event";
        /// <summary>
        /// Its text reads as a completion message and holds no count itself.
        /// </summary>
        public const string TOTAL_BANKERS_DETECTED = "Scan completed";
        public const string BANKER_DETECTED = "Malware detected";
        public const string BANKER_IS_PATCHED = "Software is patched";
    }
}
