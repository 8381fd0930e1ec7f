// Stand-in for the maker's utility library: per-key settings store in the local machine registry.
using Belrabex.Utilities.Storage;

namespace Belrabex.Utilities.Configuration
{
    /// <summary>
    /// Keeps each setting as a string value of HKLM\Software\Belrabex\Agent, named after its
    /// <see cref="Keys"/> member.
    /// </summary>
    public class ConfigurationRegistryStorage : BaseRegistryStorage
    {
        private const string SettingsKeyPath = "Software\\Belrabex\\Agent";

        private static readonly object Locker = new object();
        private static volatile ConfigurationRegistryStorage _instance;

        public static ConfigurationRegistryStorage Instance()
        {
            if (_instance == null)
            {
                lock (Locker)
                {
                    if (_instance == null)
                    {
                        _instance = new ConfigurationRegistryStorage();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Returns the stored string, or null when the setting is not stored.
        /// </summary>
        public string GetValue(Keys key)
        {
            return _registryLocalMachine.UsingReadableSubkey(SettingsKeyPath, k =>
            {
                object value = k == null ? null : k.GetValue(key.ToString());
                return value == null ? null : value.ToString();
            });
        }

        public bool SaveValue(Keys key, string value)
        {
            _registryLocalMachine.UsingWritableSubKey(SettingsKeyPath, k => k.SetValue(key.ToString(), value ?? string.Empty));
            return true;
        }
    }
}
