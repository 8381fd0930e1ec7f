// Stand-in for the maker's utility library: common data-store values.
namespace Belrabex.Utilities.BlackBoard
{
    public static class CommonDataStoreKeys
    {
        /// <summary>
        /// Placeholder agent id until the real one is received.
        /// </summary>
        public const string INVALID = "INVALID";
    }
}
