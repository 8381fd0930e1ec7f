/*
 * Keeps log entries in the local machine registry, one subkey per entry named by its timestamp
 * ticks, with the entry's fields stored as values. On construction, entries from the SQLite log
 * file are copied in and the file is then deleted. Each query reads every entry through GetAllLogs
 * and filters and sorts them in memory. GetLogsToForward records which entries it returned, so a
 * later SetLogsAsForwarded marks only those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;

namespace Agent.Core.Logging
{
    class RegistryLogStorage : LogStorage
    {
        private const string LOG_KEY_BOT = @"SOFTWARE\BELRABEX\Heimdal\Logs";
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // The subkey names of the entries that GetLogsToForward returned last.
        private List<string> namesToForward = new List<string>();
        /// <summary>
        /// Conversion must run before the delete, or the SQLite entries would be lost. The delete
        /// runs whether or not the file existed.
        /// </summary>
        public RegistryLogStorage()
        {
            if (System.IO.File.Exists(Belrabex.Utilities.CommonAlvelioData.SqlLiteLogsDat))
                convertFromSqllite();
            System.IO.File.Delete(Belrabex.Utilities.CommonAlvelioData.SqlLiteLogsDat);
        }

        private void convertFromSqllite()
        {
            SQLiteLogStorage storage = new SQLiteLogStorage("Data Source=" + Belrabex.Utilities.CommonAlvelioData.SqlLiteLogsDat);
            storage.GetAllLogs().ForEach(SaveLog);
        }

        public override void SetLogsAsForwarded()
        {
            // Recorded names whose subkeys were deleted in the meantime drop out of the
            // intersection, so no key is recreated for them.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOG_KEY_BOT))
            {
                // Only the entries GetLogsToForward returned are marked; later ones stay unforwarded.
                key.GetSubKeyNames().Intersect(namesToForward).Select(key.CreateSubKey).ToList().ForEach(subKey =>
                {
                    using (subKey)
                        subKey.SetValue("Forwarded", true);
                });
            }
        }

        public override void SaveLog(Log logentry)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOG_KEY_BOT))
            {
                // Entries with equal tick counts share one subkey, so a later save with the same
                // timestamp overwrites the earlier values.
                RegistryKey subKey = key.CreateSubKey(logentry.Timestamp.Ticks.ToString());
                try{
                subKey.SetValue("ActionResourceKey", logentry.ActionResourceKey);
                subKey.SetValue("ActionParams", logentry.ActionParams);
                subKey.SetValue("Category", ((int)logentry.Category).ToString());
                subKey.SetValue("EventType", ((int)logentry.EventType).ToString());
                subKey.SetValue("Forwarded", logentry.Forwarded);
                } finally{
                    if (subKey != null)
                       subKey.Dispose(); }
            }
        }

        /// <summary>
        /// Returns the value to sort by, and any unrecognised or null column falls back to
        /// Timestamp. Values are compared as object, so each returned type must be comparable.
        /// </summary>
        private static object LogSortHelper(string column, Log o)
        {
            switch(column)
            {
                case "ActionParams":
                    return o.ActionParams;
                case "ActionResourceKey":
                    return o.ActionResourceKey;
                case "Category":
                    return o.Category;
                case "EventType":
                    return o.EventType;
                default:
                    return o.Timestamp;
            }
        }

        public override List<Log> GetLogs(DateTime start, DateTime end, string category, string eventType, string sortColumn, string sortOrder, int maxEntries)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOG_KEY_BOT))
            {
                // Both date bounds are inclusive. Entries stored with category or event type ANY
                // pass those filters whatever was asked. Enum.Parse throws for names that are not
                // members.
                var tLogs = GetAllLogs()
                    .Where(w => w.Timestamp <= end && w.Timestamp >= start)
                    .Where(w => w.Category == (LogCategory)Enum.Parse(typeof(LogCategory), category) || w.Category == LogCategory.ANY)
                    .Where(w => w.EventType == (LogEventType)Enum.Parse(typeof(LogEventType), eventType) || w.EventType == LogEventType.ANY);

                // Only the exact lowercase "desc" sorts descending, so "DESC" or null sorts
                // ascending. Take runs after sorting: maxEntries 50 yields the first 50 in sort
                // order.
                if (sortOrder == "desc")
                {
                    return tLogs.OrderByDescending(o => LogSortHelper(sortColumn, o)).Take(maxEntries).ToList();
                }
                else
                {
                    return tLogs.OrderBy(o => LogSortHelper(sortColumn, o)).Take(maxEntries).ToList();
                }
            }
        }

        public List<Log> GetAllLogs()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOG_KEY_BOT))
            {
                // ToList reads every subkey before the parent key is disposed, because Select is
                // lazy. A subkey missing any value makes GetValue return null, and the ToString
                // call then throws.
                return key.GetSubKeyNames().Select(key.CreateSubKey).Select(e =>
                {
                    // The timestamp comes from the last segment of the subkey's full name. A name
                    // ending in \638000000000000000 gives that many ticks.
                    using (e)
                    return new Log
                        {
                            ActionParams = e.GetValue("ActionParams").ToString(),
                            ActionResourceKey = e.GetValue("ActionResourceKey").ToString(),
                            Category = (LogCategory)int.Parse(e.GetValue("Category").ToString()),
                            EventType = (LogEventType)int.Parse(e.GetValue("EventType").ToString()),
                            Timestamp = new DateTime(long.Parse(e.Name.Split('\\').Last())),
                            Forwarded = bool.Parse(e.GetValue("Forwarded").ToString())
                        };
                }).ToList();
            }
        }

        public override List<Log> GetLogsToForward()
        {
            var logs = GetAllLogs().Where(c => c.Forwarded == false).ToList();
            // Replaces rather than extends the set SetLogsAsForwarded will mark. Calling this
            // twice before marking loses the first set.
            namesToForward = logs.Select(c => c.Timestamp.Ticks.ToString()).ToList();
            return logs;
        }

        public override void ClearLogs(DateTime upto, string[] categories)
        {
            // Categories are matched by enum member name, case included. An entry is removed only
            // when it is at or before upto and its category is listed.
            var toClear = GetAllLogs()
                .Where(w => w.Timestamp <= upto)
                .Where(w => categories.Contains(w.Category.ToString()))
                .Select(c => c.Timestamp).ToList();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LOG_KEY_BOT))
            {
                toClear.ForEach(f => key.DeleteSubKey(f.Ticks.ToString()));
            }
        }

        public override List<Log> GetInitalLogs(string category, string eventType, string sortColumn, string sortOrder)
        {
            // Unlike GetLogs, no date range or entry limit applies. The category must match
            // exactly with no ANY fallback; only the event type accepts ANY.
            var tLogs = GetAllLogs()
                .Where(w => w.Category == (LogCategory)Enum.Parse(typeof(LogCategory), category))
                .Where(w => w.EventType == (LogEventType)Enum.Parse(typeof(LogEventType), eventType) || w.EventType == LogEventType.ANY);

            if (sortOrder == "desc")
            {
                return tLogs.OrderByDescending(o => LogSortHelper(sortColumn, o)).ToList();
            }
            else
            {
                return tLogs.OrderBy(o => LogSortHelper(sortColumn, o)).ToList();
            }
        }
    }
}
