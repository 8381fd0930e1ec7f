// Stand-in for the maker's utility library: licence storage in the local machine registry.
using System;
using Belrabex.Utilities.Licensing;
using log4net;

namespace Belrabex.Utilities.Storage
{
    /// <summary>
    /// Keeps the encrypted licence text as the string value "Data" of HKLM\Software\Belrabex\Agent\License.
    /// </summary>
    public class LicenseRegistryStorage : BaseRegistryStorage, ILicenseRegistryStorage
    {
        private const string LicenseKeyPath = "Software\\Belrabex\\Agent\\License";
        private const string DataValueName = "Data";

        private static readonly ILog Logger = LogManager.GetLogger(typeof(LicenseRegistryStorage));
        private static readonly object Locker = new object();
        private static volatile LicenseRegistryStorage _instance;

        public static ILicenseRegistryStorage Instance()
        {
            if (_instance == null)
            {
                lock (Locker)
                {
                    if (_instance == null)
                    {
                        _instance = new LicenseRegistryStorage();
                    }
                }
            }
            return _instance;
        }

        public License GetLicense()
        {
            string data = _registryLocalMachine.UsingReadableSubkey(LicenseKeyPath, key =>
            {
                object value = key == null ? null : key.GetValue(DataValueName);
                return value == null ? null : value.ToString();
            });

            if (string.IsNullOrWhiteSpace(data))
            {
                throw new LicenseDoesntExistException("No license is stored");
            }

            try
            {
                return new EncryptedLicense(data).Decrypt();
            }
            catch (Exception e)
            {
                // An unreadable licence counts as none, so the caller falls back to the free one.
                throw new LicenseDoesntExistException("The stored license cannot be read", e);
            }
        }

        public bool SaveLicense(EncryptedLicense license)
        {
            if (license == null || string.IsNullOrEmpty(license.Data))
            {
                return false;
            }

            try
            {
                _registryLocalMachine.UsingWritableSubKey(LicenseKeyPath, key => key.SetValue(DataValueName, license.Data));
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("SaveLicense - the license could not be written", e);
                return false;
            }
        }
    }
}
