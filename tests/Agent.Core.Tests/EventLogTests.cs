/*
 * Tests LogWorker on both kinds of log storage: an SQLite file and a registry key under HKLM.
 * NewWorker builds the worker through its only non-public constructor, giving it a chosen store, a
 * license worker and a fresh BlackBoard, so no test touches the shared instance. Entries are
 * written with chosen timestamps and read back through GetLogs, which filters by category, event
 * type and date range and takes an optional sort column and order. Other tests check forwarding
 * marks, cleanup of old entries, recovery from a broken SQLite file, replacement of the forwarder,
 * and encryption of stored text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using Agent.Core.Configuration;
using Agent.Core.Licensing;
using Agent.Core.Logging;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;
using Microsoft.Win32;
using Xunit;

namespace Agent.Core.Tests
{
    public class EventLogTests
    {
        private const string RegistryLogKey = @"SOFTWARE\BELRABEX\Heimdal\Logs";
        private static readonly DateTime Now = DateTime.Now;
        /// <summary>
        /// This is Now without the fraction of a second; despite its name it keeps the time of day,
        /// so expected timestamps hold whole seconds.
        /// </summary>
        private static readonly DateTime Today = new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, Now.Minute, Now.Second);

        public EventLogTests()
        {
            TestEnvironment.Ensure();
        }

        private static string NewSqliteConnection()
        {
            // A new folder per call gives each store its own database file.
            return "Data Source=" + Path.Combine(TestEnvironment.NewFolder("eventlog"), "logs.dat");
        }

        /// <summary>An empty log store of the given kind: a new SQLite file, or the registry store with no entries.</summary>
        private static LogStorage NewStore(LogStorage.StorageType type)
        {
            if (type == LogStorage.StorageType.Registry)
            {
                // The registry store migrates the agent's own SQLite log file, which other tests of the run write.
                Registry.LocalMachine.DeleteSubKeyTree(RegistryLogKey, false);
                File.Delete(CommonAlvelioData.SqlLiteLogsDat);
                // The registry store takes no connection string, so null is passed.
                return LogStorageFactory.CreateStorage(null, type);
            }
            return LogStorageFactory.CreateStorage(NewSqliteConnection(), type);
        }

        /// <summary>The worker as Instance() builds it, but on the given store and a blackboard of its own.</summary>
        private static LogWorker NewWorker(LogStorage storage)
        {
            var board = new BlackBoard();
            var licenseWorker = new LicenseWorker(new ConfigWorker(blackBoard: board), board);
            // Single fails unless exactly one non-public constructor exists. The argument order
            // (storage, null, license worker, board) must match it.
            var constructor = typeof(LogWorker).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single();
            return (LogWorker) constructor.Invoke(new object[] {storage, null, licenseWorker, board});
        }

        private static List<string> Texts(IEnumerable<Log> logs)
        {
            // Joins key and parameters as "key|params", so an entry with empty parameters gives
            // "key|".
            return logs.Select(l => l.ActionResourceKey + "|" + l.ActionParams).ToList();
        }

        [Fact]
        public void SqliteEntriesAreReadBackDecryptedByCategoryTypeAndDate()
        {
            var worker = NewWorker(NewStore(LogStorage.StorageType.SQLite));
            worker.WriteToLog("Scan started", "3 files", LogCategory.USER, LogEventType.SCANNER);
            worker.WriteToLogWithDate("Old scan", "1 file", LogCategory.USER, LogEventType.SCANNER, Today.AddDays(-40));
            worker.WriteToLogWithDate("Patch installed", "KB1", LogCategory.SYSTEM, LogEventType.PATCHER, Today.AddDays(-10));

            // The range starts yesterday, so the 40-day-old entry is excluded, while category and
            // type filters keep out the system patch entry. The null sort arguments are also
            // accepted.
            var recent = worker.GetLogs(LogCategory.USER, LogEventType.SCANNER, Today.AddDays(-1), DateTime.Now, null, null, 10);
            Assert.Equal(new[] {"Scan started|3 files"}, Texts(recent));
            Assert.Equal(LogCategory.USER, recent[0].Category);
            Assert.Equal(LogEventType.SCANNER, recent[0].EventType);

            // Sorting by TIMESTAMP ascending puts the oldest entry first. The other tests pass the
            // column as "Timestamp".
            var all = worker.GetLogs(LogCategory.USER, LogEventType.SCANNER, DateTime.MinValue, DateTime.Now, "TIMESTAMP", "asc", 10);
            Assert.Equal(new[] {"Old scan|1 file", "Scan started|3 files"}, Texts(all));
            Assert.Equal(Today.AddDays(-40), all[0].Timestamp);

            var patch = worker.GetLogs(LogCategory.SYSTEM, LogEventType.PATCHER, DateTime.MinValue, DateTime.Now, null, null, 10).Single();
            Assert.Equal("Patch installed|KB1", patch.ActionResourceKey + "|" + patch.ActionParams);
            Assert.Equal(LogCategory.SYSTEM, patch.Category);
            Assert.Equal(LogEventType.PATCHER, patch.EventType);

            // The initial set leaves out the entry from 40 days ago.
            Assert.Equal(new[] {"Scan started|3 files"}, Texts(worker.GetInitialLogs(LogCategory.USER, LogEventType.SCANNER, null, null)));
        }

        [Fact]
        public void RegistryStoreMigratesTheSqliteFileAndServesTheSameCalls()
        {
            // Clears the registry key and the agent's SQLite file so that only the two entries
            // written below are migrated.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryLogKey, false);
            var file = CommonAlvelioData.SqlLiteLogsDat;
            File.Delete(file);
            try
            {
                var before = NewWorker(LogStorageFactory.CreateStorage(CommonAlvelioData.DataPath + file, LogStorage.StorageType.SQLite));
                before.WriteToLogWithDate("Migrated", "old", LogCategory.USER, LogEventType.UPDATER, Today.AddDays(-5));
                // This second entry lies 300 ms after the first, within the same second.
                before.WriteToLogWithDate("Migrated", "same second", LogCategory.USER, LogEventType.UPDATER, Today.AddDays(-5).AddMilliseconds(300));
                Assert.True(File.Exists(file));

                // Creating the registry store moves the SQLite entries into the registry and
                // deletes the file.
                var worker = NewWorker(LogStorageFactory.CreateStorage(null, LogStorage.StorageType.Registry));
                Assert.False(File.Exists(file));
                worker.WriteToLogWithDate("Updated", "new", LogCategory.USER, LogEventType.UPDATER, Today.AddDays(-1));
                worker.WriteToLogWithDate("Other", "x", LogCategory.SYSTEM, LogEventType.UPDATER, Today.AddHours(-1));

                var all = worker.GetLogs(LogCategory.USER, LogEventType.UPDATER, DateTime.MinValue, DateTime.Now, "Timestamp", "asc", 10);
                // Both migrated entries survive in their written order even though they share a
                // second. The SYSTEM entry is filtered out by category.
                Assert.Equal(new[] {"Migrated|old", "Migrated|same second", "Updated|new"}, Texts(all));
                Assert.Equal(Today.AddDays(-5), all[0].Timestamp);
                Assert.All(all, l => Assert.Equal(LogCategory.USER, l.Category));
                Assert.All(all, l => Assert.Equal(LogEventType.UPDATER, l.EventType));

                // Descending order from two days ago leaves only the newest user entry.
                var recent = worker.GetLogs(LogCategory.USER, LogEventType.UPDATER, Today.AddDays(-2), DateTime.Now, "Timestamp", "desc", 10);
                Assert.Equal(new[] {"Updated|new"}, Texts(recent));
            }
            finally
            {
                // Deletes the file even after a failure, because other tests write the agent's own
                // SQLite log.
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData(LogStorage.StorageType.SQLite)]
        [InlineData(LogStorage.StorageType.Registry)]
        public void ClearLogsRemovesOnlyUserEntriesOlderThanThreeMonths(LogStorage.StorageType type)
        {
            var worker = NewWorker(NewStore(type));
            // Only the USER entry four months old is older than three months and in the USER
            // category. The SYSTEM and USER_STATS entries stay regardless of age.
            worker.WriteToLogWithDate("user old", "", LogCategory.USER, LogEventType.SCANNER, Today.AddMonths(-4));
            worker.WriteToLogWithDate("user recent", "", LogCategory.USER, LogEventType.SCANNER, Today.AddMonths(-2));
            worker.WriteToLogWithDate("system old", "", LogCategory.SYSTEM, LogEventType.SCANNER, Today.AddMonths(-4));
            worker.WriteToLogWithDate("stats old", "", LogCategory.USER_STATS, LogEventType.SCANNER, Today.AddMonths(-5));

            worker.ClearLogs();

            Func<LogCategory, List<string>> left = category => Texts(worker.GetLogs(category, LogEventType.SCANNER, DateTime.MinValue, DateTime.Now, "Timestamp", "asc", 10));
            Assert.Equal(new[] {"user recent|"}, left(LogCategory.USER));
            Assert.Equal(new[] {"system old|"}, left(LogCategory.SYSTEM));
            Assert.Equal(new[] {"stats old|"}, left(LogCategory.USER_STATS));
        }

        [Theory]
        [InlineData(LogStorage.StorageType.SQLite)]
        [InlineData(LogStorage.StorageType.Registry)]
        public void OnlyTheLogsHandedOutForForwardingAreMarkedForwarded(LogStorage.StorageType type)
        {
            var storage = NewStore(type);
            storage.SaveLog(new Log(Today.AddMinutes(-2), "first", "USER", "SCANNER", ""));
            // The first entry is handed out for forwarding.
            Assert.Single(storage.GetLogsToForward());

            storage.SaveLog(new Log(Today.AddMinutes(-1), "second", "USER", "SCANNER", ""));
            // Only the entry handed out earlier is marked. "second" was saved afterwards, so it is
            // still waiting.
            storage.SetLogsAsForwarded();
            Assert.Equal(new[] {"second"}, storage.GetLogsToForward().Select(l => l.ActionResourceKey));
        }

        [Fact]
        public void SqliteFileThatIsNoDatabaseIsReplacedOnSave()
        {
            var connection = NewSqliteConnection();
            // Fills the database path with 4096 'x' bytes, so the file exists but is not an SQLite
            // database.
            File.WriteAllText(connection.Substring("Data Source=".Length), new string('x', 4096));
            var worker = NewWorker(new SQLiteLogStorage(connection));

            // The save replaces the broken file, and the entry can then be read back.
            worker.WriteToLog("Scan started", "1 file", LogCategory.USER, LogEventType.SCANNER);

            Assert.Equal(new[] {"Scan started|1 file"}, Texts(worker.GetLogs(LogCategory.USER, LogEventType.SCANNER, DateTime.MinValue, DateTime.Now, null, null, 10)));
        }

        [Fact]
        public void ReloadingTheForwarderStopsThePreviousOne()
        {
            var worker = NewWorker(NewStore(LogStorage.StorageType.SQLite));
            var forwarder = typeof(LogWorker).GetField("_logForwarder", BindingFlags.Instance | BindingFlags.NonPublic);
            worker.ReloadLogForwarder();
            var first = (LogForwarder) forwarder.GetValue(worker);

            // A second reload must create a new forwarder and set the private disposed flag of the
            // old one.
            worker.ReloadLogForwarder();

            Assert.NotSame(first, forwarder.GetValue(worker));
            Assert.True((bool) typeof(LogForwarder).GetField("disposed", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(first));
            ((LogForwarder) forwarder.GetValue(worker)).Dispose();
        }

        [Theory]
        [InlineData(LogStorage.StorageType.SQLite)]
        [InlineData(LogStorage.StorageType.Registry)]
        public void StoredResourceKeyAndParamsAreEncrypted(LogStorage.StorageType type)
        {
            var connection = NewSqliteConnection();
            // The SQLite store is built on a known connection string so the raw rows can be read
            // directly. The registry store comes from NewStore, which empties the key.
            var storage = type == LogStorage.StorageType.SQLite ? new SQLiteLogStorage(connection) : NewStore(type);
            NewWorker(storage).WriteToLog("Banker detected", "secret params", LogCategory.USER, LogEventType.BANKERS_DETECTED);

            var raw = new List<string>();
            if (type == LogStorage.StorageType.SQLite)
            {
                using (var conn = new SQLiteConnection(connection))
                using (var command = conn.CreateCommand())
                {
                    conn.Open();
                    command.CommandText = "SELECT ACTIONRESOURCEKEY, ACTIONPARAMS FROM tbl_Log";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            raw.Add(reader.GetString(0));
                            raw.Add(reader.GetString(1));
                        }
                    }
                }
            }
            else
            {
                // Each log entry is a subkey of the log key, holding ActionResourceKey and
                // ActionParams values.
                using (var key = Registry.LocalMachine.OpenSubKey(RegistryLogKey))
                {
                    foreach (var name in key.GetSubKeyNames())
                    {
                        using (var entry = key.OpenSubKey(name))
                        {
                            raw.Add((string) entry.GetValue("ActionResourceKey"));
                            raw.Add((string) entry.GetValue("ActionParams"));
                        }
                    }
                }
            }

            var security = SecurityUtility.CreateSecurityUtilityObject();
            // One entry gives exactly two raw strings. Neither contains the plain text, and both
            // decrypt to the text that was written.
            Assert.Equal(2, raw.Count);
            Assert.DoesNotContain(raw, r => r.Contains("Banker") || r.Contains("secret"));
            Assert.Equal(new[] {"Banker detected", "secret params"}, raw.Select(security.DecryptString).ToArray());
        }
    }
}
