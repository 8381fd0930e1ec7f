/*
 * Checks that the config database is created at its common path in WAL mode, and that an existing
 * file is left as it is. The journal mode is read through a separate connection.
 */
using System.Data.SQLite;
using System.IO;
using Agent.Core.Configuration;
using Belrabex.Utilities;
using Xunit;

namespace Agent.Core.Tests
{
    public class SQLiteConfigStorageTests
    {
        public SQLiteConfigStorageTests()
        {
            TestEnvironment.Ensure();
        }

        private static string JournalMode()
        {
            using (var connection = new SQLiteConnection("Data Source=" + CommonAlvelioData.SqlLiteConfigDat))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "PRAGMA journal_mode";
                return (string) command.ExecuteScalar();
            }
        }

        private static void DeleteDatabase()
        {
            // In WAL mode SQLite keeps -wal and -shm files beside the database, so all three are
            // removed to start from nothing.
            foreach (var suffix in new[] {"", "-wal", "-shm"})
                File.Delete(CommonAlvelioData.SqlLiteConfigDat + suffix);
        }

        /// <summary>
        /// The table statement of the first commit does not parse in SQLite ("near ON"); it is logged
        /// and the database is still set up in WAL mode.
        /// </summary>
        [Fact]
        public void CreatesTheDatabaseOnceAndLeavesAnExistingFileAlone()
        {
            DeleteDatabase();

            SQLiteConfigStorage.CreateConfigurationDb();
            Assert.True(File.Exists(CommonAlvelioData.SqlLiteConfigDat));
            Assert.Equal("wal", JournalMode());
            SQLiteConfigStorage.CreateConfigurationDb();
            Assert.Equal("wal", JournalMode());

            DeleteDatabase();
            // An empty file counts as an existing database, so creation leaves it alone, and
            // SQLite reports its default "delete" mode for it.
            File.WriteAllBytes(CommonAlvelioData.SqlLiteConfigDat, new byte[0]);
            SQLiteConfigStorage.CreateConfigurationDb();
            Assert.Equal("delete", JournalMode());
        }
    }
}
