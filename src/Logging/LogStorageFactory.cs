/*
 * Maps a storage type to a new log storage object. SQLite gets the connection string, Registry
 * ignores it, and TEXT or any unlisted value returns null, so callers must handle a null result.
 */
namespace Agent.Core.Logging
{
    static class LogStorageFactory
    {
        public static LogStorage CreateStorage(string connectionString, LogStorage.StorageType storageType)
        {
            LogStorage storage = null;

            switch (storageType)
            {
                case LogStorage.StorageType.SQLite:
                    storage = new SQLiteLogStorage(connectionString);
                    break;
                case LogStorage.StorageType.Registry:
                    storage = new RegistryLogStorage();
                    break;
                case LogStorage.StorageType.TEXT:
                    break;
            }

            return storage;
        }
    }
}
