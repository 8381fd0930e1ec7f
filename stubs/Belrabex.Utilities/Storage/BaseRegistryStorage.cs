// Stand-in for the maker's utility library: base class of the registry-backed storages.
using Microsoft.Win32;

namespace Belrabex.Utilities.Storage
{
    /// <summary>
    /// Gives storages the local machine hive. A key passed to the constructor replaces it for the
    /// whole process (the field is static).
    /// </summary>
    public class BaseRegistryStorage
    {
        protected static IRegistryKey _registryLocalMachine = new RegistryKeyWrapper(Registry.LocalMachine);

        public BaseRegistryStorage()
            : this(null)
        {
        }

        public BaseRegistryStorage(IRegistryKey key)
        {
            if (key != null)
            {
                _registryLocalMachine = key;
            }
        }
    }
}
