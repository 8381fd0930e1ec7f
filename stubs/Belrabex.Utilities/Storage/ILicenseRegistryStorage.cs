// Stand-in for the maker's utility library: licence storage contract.
using Belrabex.Utilities.Licensing;

namespace Belrabex.Utilities.Storage
{
    public interface ILicenseRegistryStorage
    {
        /// <summary>
        /// Returns the stored licence; throws <see cref="LicenseDoesntExistException"/> when none is stored.
        /// </summary>
        License GetLicense();

        bool SaveLicense(EncryptedLicense license);
    }
}
