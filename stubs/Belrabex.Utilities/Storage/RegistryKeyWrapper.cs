// Stand-in for the maker's utility library: IRegistryKey over Microsoft.Win32.RegistryKey.
using System;
using Microsoft.Win32;

namespace Belrabex.Utilities.Storage
{
    /// <summary>
    /// Wraps a <see cref="RegistryKey"/>. Under Mono the registry lives in the folder named by
    /// MONO_REGISTRY_PATH.
    /// </summary>
    public class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey _key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            _key = key;
        }

        public void DeleteSubKey(string name)
        {
            _key.DeleteSubKeyTree(name, false);
        }

        public string[] GetSubKeyNames()
        {
            return _key.GetSubKeyNames();
        }

        public object GetValue(string name)
        {
            return _key.GetValue(name);
        }

        public void SetValue(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value", "A registry value cannot be null: " + name);
            }
            if (value is string)
            {
                _key.SetValue(name, value, RegistryValueKind.String);
            }
            else if (value is int)
            {
                _key.SetValue(name, value, RegistryValueKind.DWord);
            }
            else if (value is long)
            {
                _key.SetValue(name, value, RegistryValueKind.QWord);
            }
            else if (value is string[])
            {
                _key.SetValue(name, value, RegistryValueKind.MultiString);
            }
            else if (value is DateTime)
            {
                _key.SetValue(name, ((DateTime)value).ToString("o"), RegistryValueKind.String);
            }
            else if (value is byte[])
            {
                _key.SetValue(name, value, RegistryValueKind.Binary);
            }
            else
            {
                _key.SetValue(name, value.ToString(), RegistryValueKind.String);
            }
        }

        public T UsingReadableSubkey<T>(string name, Func<IRegistryKey, T> found, Func<string, T> missing = null)
        {
            using (RegistryKey subKey = _key.OpenSubKey(name, false))
            {
                if (subKey == null)
                {
                    return missing != null ? missing(name) : found(null);
                }
                return found(new RegistryKeyWrapper(subKey));
            }
        }

        public void UsingWritableSubKey(string name, Action<IRegistryKey> action)
        {
            using (RegistryKey subKey = _key.CreateSubKey(name))
            {
                if (subKey == null)
                {
                    throw new InvalidOperationException("Cannot open registry key for writing: " + name);
                }
                action(new RegistryKeyWrapper(subKey));
            }
        }

        public T UsingWritableSubKey<T>(string name, Func<IRegistryKey, T> found, Func<string, T> missing = null)
        {
            using (RegistryKey subKey = _key.CreateSubKey(name))
            {
                if (subKey == null)
                {
                    return missing != null ? missing(name) : found(null);
                }
                return found(new RegistryKeyWrapper(subKey));
            }
        }

        public override string ToString()
        {
            return _key.Name;
        }
    }
}
