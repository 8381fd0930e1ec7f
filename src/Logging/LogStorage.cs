/*
 * LogStorage declares the operations every log store must supply: saving entries, querying them by
 * time, category, event type and sort order, clearing up to a date, and listing and marking
 * entries for forwarding.
 */
namespace Agent.Core.Logging
{
    using System;
    using System.Collections.Generic;

    public abstract class LogStorage
    {
		public enum StorageType
		{
			TEXT,
			SQLite,
			Memory,
			Registry			
		}

		public abstract void SaveLog(Log log);

		public abstract void SetLogsAsForwarded();

		public abstract List<Log> GetLogs(DateTime start, DateTime end, string category, string eventType, string sortColumn, string sortOrder, int maxEntries);

		public abstract void ClearLogs(DateTime upto, string[] categories);

        public abstract List<Log> GetInitalLogs(string category, string eventType, string sortColumn, string sortOrder);

        public abstract List<Log> GetLogsToForward();
    }
}
