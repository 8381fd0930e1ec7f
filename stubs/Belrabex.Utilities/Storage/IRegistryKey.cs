// Stand-in for the maker's utility library: registry-key abstraction used by the registry storages.
using System;

namespace Belrabex.Utilities.Storage
{
    /// <summary>
    /// A registry key. Subkeys are opened for the duration of a callback and disposed afterwards.
    /// </summary>
    public interface IRegistryKey
    {
        void DeleteSubKey(string name);

        string[] GetSubKeyNames();

        /// <summary>
        /// Returns the stored value, or null when the value does not exist.
        /// </summary>
        object GetValue(string name);

        /// <summary>
        /// Stores strings as String, int as DWord, long as QWord, string[] as MultiString and
        /// DateTime as its round-trip ("o") string.
        /// </summary>
        void SetValue(string name, object value);

        /// <summary>
        /// Opens the subkey for reading and passes it to <paramref name="found"/>. When it does not
        /// exist, <paramref name="missing"/> gets its name, or <paramref name="found"/> gets null
        /// when no <paramref name="missing"/> is given.
        /// </summary>
        T UsingReadableSubkey<T>(string name, Func<IRegistryKey, T> found, Func<string, T> missing = null);

        /// <summary>
        /// Creates or opens the subkey writable and runs the action on it.
        /// </summary>
        void UsingWritableSubKey(string name, Action<IRegistryKey> action);

        /// <summary>
        /// Creates or opens the subkey writable and passes it to <paramref name="found"/>; when it
        /// cannot be opened, <paramref name="missing"/> gets its name (or <paramref name="found"/>
        /// gets null).
        /// </summary>
        T UsingWritableSubKey<T>(string name, Func<IRegistryKey, T> found, Func<string, T> missing = null);
    }
}
