// Stand-in for the maker's utility library: raised when no licence is stored.
using System;

namespace Belrabex.Utilities.Storage
{
    public class LicenseDoesntExistException : Exception
    {
        public LicenseDoesntExistException(string message)
            : base(message)
        {
        }

        public LicenseDoesntExistException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
