// Stand-in for the maker's utility library: signature check of signed data.
using System;

namespace Belrabex.Utilities
{
    /// <summary>
    /// Checks the signature of signed data and returns the payload.
    /// </summary>
    public class KeyCzarVerifier
    {
        public static KeyCzarVerifier Instance
        {
            get { throw new NotImplementedException("issue 4"); }
        }

        /// <summary>
        /// Returns the verified payload; a bad signature throws KeyCzarVerifyException.
        /// </summary>
        public byte[] Verify(byte[] signedData)
        {
            throw new NotImplementedException("issue 4");
        }
    }

    public class KeyCzarVerifyException : Exception
    {
        public KeyCzarVerifyException(string message)
            : base(message)
        {
        }
    }
}
