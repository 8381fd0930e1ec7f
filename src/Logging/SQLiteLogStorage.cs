/*
 * Stores log entries in an SQLite file named by a connection string, and each method opens and
 * closes its own connection. SaveLog inserts rows marked FORWARDED = 0. GetLogsToForward reads
 * those rows and records the highest LOG_ID it saw in an instance field. SetLogsAsForwarded then
 * marks only rows up to that id, so it should run after GetLogsToForward on the same instance. The
 * query methods return filtered, sorted and capped lists, and accept only whitelisted sort columns
 * and directions. Read failures are logged and give back whatever rows were read; SaveLog recovers
 * from a broken file or missing tables by rebuilding them and retrying.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using log4net;

namespace Agent.Core.Logging {
    internal class SQLiteLogStorage: LogStorage {
        private static readonly ILog logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// These are the only column names that can reach an ORDER BY clause, because the sort
        /// column is formatted into the SQL text rather than bound as a parameter.
        /// </summary>
        private static readonly string[] sortableColumns = { "LOG_ID", "TIMESTAMP", "CATEGORY", "EVENTTYPE", "ACTIONRESOURCEKEY", "ACTIONPARAMS", "FORWARDED" };
        private readonly string connectionString;
        // The highest LOG_ID that GetLogsToForward has returned; SetLogsAsForwarded marks no later row.
        private long lastLogIdToForward;

        /// <summary>
        /// The connection string is only stored here; no file is opened or created until a method
        /// runs.
        /// </summary>
        public SQLiteLogStorage(string conn) {
            connectionString = conn;
        }

        /// <summary>
        /// Matches the requested column against sortableColumns without regard to case and returns
        /// the whitelist's own spelling. For example, "timestamp" gives "TIMESTAMP", while "name;
        /// drop" or any other unknown text gives the fallback, so only listed names end up in the
        /// query.
        /// </summary>
        private static string safeSortColumn(string column, string fallback) {
            foreach (var name in sortableColumns) {
                if (String.Equals(name, column, StringComparison.OrdinalIgnoreCase)) {
                    return name;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Only "asc" or "desc", in any case, pass through, always returned in lower case. For
        /// example, "ASC" gives "asc", while "up" or null gives the fallback.
        /// </summary>
        private static string safeSortOrder(string order, string fallback) {
            if (String.Equals(order, "asc", StringComparison.OrdinalIgnoreCase)) {
                return "asc";
            }
            if (String.Equals(order, "desc", StringComparison.OrdinalIgnoreCase)) {
                return "desc";
            }
            return fallback;
        }

        /// <summary>
        /// Replaces the file, which is not a database and so runs no statement, with an empty
        /// database without tables. Recreation is left to the error path in SaveLog.
        /// </summary>
        private void resetTable() {
            SQLiteConnection.CreateFile(new SQLiteConnectionStringBuilder(connectionString).DataSource);
        }

        /// <summary>
        /// Runs two CREATE TABLE statements with no IF NOT EXISTS, so it throws if either table is
        /// already there. SaveLog calls it outside its own try block, so such an exception goes to
        /// SaveLog's caller.
        /// </summary>
        private void createTables() {
            using (var conn = new SQLiteConnection(connectionString)) {
                using (var command = conn.CreateCommand()) {
                    conn.Open();
                    command.CommandText = "CREATE TABLE \"tbl_Log\" (\"LOG_ID\" integer NOT NULL PRIMARY KEY AUTOINCREMENT,\"TIMESTAMP\" datetime NOT NULL,\"CATEGORY\" varchar(255) NOT NULL,\"EVENTTYPE\" varchar(255) NOT NULL,\"ACTIONRESOURCEKEY\" varchar(255) NULL,\"ACTIONPARAMS\" varchar(255) NULL,\"FORWARDED\" INTEGER NOT NULL)";
                    command.Connection = conn;
                    command.ExecuteNonQuery();
                    command.CommandText = "CREATE TABLE \"tbl_DynamicProperties\" (  \"PROP_ID\" integer NOT NULL PRIMARY KEY AUTOINCREMENT, \"ITEM_NAME\" varchar(255) NOT NULL, \"ITEM_VALUE\" varchar(255) NOT NULL)";
                    command.Connection = conn;
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }
        
        /// <summary>
        /// Sets all forwardable logs to be forwarded
        /// </summary>
        public override void SetLogsAsForwarded() {
            using (var conn = new SQLiteConnection(connectionString)) {
                using (var command = conn.CreateCommand()) {
                    conn.Open();
                    // Marks only the rows GetLogsToForward returned; rows saved after it built its
                    // list have a higher LOG_ID and are returned by its next call.
                    command.CommandText = "UPDATE tbl_Log SET FORWARDED = 1 WHERE FORWARDED = 0 AND LOG_ID <= @LastLogId";
                    command.Parameters.AddWithValue("@LastLogId", lastLogIdToForward);
                    command.Connection = conn;
                    command.ExecuteNonQuery();
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Inserts one entry with FORWARDED = 0 so that GetLogsToForward picks it up. Category and
        /// EventType are stored as their ToString text, which is what GetLogs and GetInitalLogs
        /// compare their string arguments against. Only SQLiteException is caught. An SQLite error
        /// that matches neither branch below is logged, and the entry is not stored.
        /// </summary>
        public override void SaveLog(Log aLog) {
            using (var conn = new SQLiteConnection(connectionString)) {
                using (var command = conn.CreateCommand()) {
                    try {
                        conn.Open();
                        command.CommandText = "INSERT INTO tbl_Log (TIMESTAMP, CATEGORY, EVENTTYPE, ACTIONRESOURCEKEY, ACTIONPARAMS, FORWARDED) VALUES (@Timestamp, @Category, @EventType, @ActionResourceKey, @ActionParams, 0)";
                        command.Connection = conn;
                        command.Parameters.AddWithValue("@Timestamp", aLog.Timestamp);
                        command.Parameters.AddWithValue("@ActionResourceKey", aLog.ActionResourceKey);
                        command.Parameters.AddWithValue("@ActionParams", aLog.ActionParams);
                        command.Parameters.AddWithValue("@Category", aLog.Category.ToString());
                        command.Parameters.AddWithValue("@EventType", aLog.EventType.ToString());
                        command.ExecuteNonQuery();
                    } catch (SQLiteException e) {
                        logger.Debug(e.ToString());
                        // A file that is not an SQLite database is replaced by an empty one, then
                        // SaveLog runs again. That retry fails with "no such table: tbl_Log", which the
                        // next branch handles by creating the tables and retrying once more.
                        if(e.Message.ToLower().Contains("not a database")){
                            logger.Debug("Log database not found, recreating with tables");
                            // Closes this connection before CreateFile overwrites the file it
                            // points at.
                            conn.Close();
                            this.resetTable();
                            this.SaveLog(aLog);
                        }else if(e.Message.ToLower().IndexOf("tbl_log") >= 0){
                            this.createTables();
                            this.SaveLog(aLog);
                        }
                        conn.Close();
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Returns rows whose TIMESTAMP lies between start and end, both ends included, and whose
        /// category and event type match exactly. By default they are sorted by log_id, descending.
        /// Any exception is logged, and the caller gets the rows read before it happened.
        /// </summary>
        public override List<Log> GetLogs(DateTime start, DateTime end, string category, string eventType, string sortColumn, string sortOrder, int maxEntries) {
            List<Log> list = new List<Log>();
            Log aLog = null;
            // An empty or null column gives log_id. An unknown column such as "foo" also falls
            // back to log_id, because safeSortColumn returns the fallback.
            string orderBy = String.IsNullOrEmpty(sortColumn) ? "log_id" : safeSortColumn(sortColumn, "log_id");
            string sortDir = String.IsNullOrEmpty(sortOrder) ? "desc": safeSortOrder(sortOrder, "desc");
            
            try {
            
              using (var conn = new SQLiteConnection(connectionString)) {
                  using (var command = conn.CreateCommand()) {
                      conn.Open();
                      command.CommandText = String.Format(@"SELECT TIMESTAMP, CATEGORY, EVENTTYPE, ACTIONRESOURCEKEY, ACTIONPARAMS 
                                                        FROM tbl_Log 
                                                        WHERE ((TIMESTAMP BETWEEN @Start AND @End)) AND
                                                          CATEGORY = @Category AND
                                                          EVENTTYPE = @EventType ORDER BY {0} {1}", orderBy, sortDir);
                                                          
                     // Any negative maxEntries means no limit. For example, maxEntries = 50
                     // appends " LIMIT 0,50", which skips 0 rows and returns at most 50, and
                     // maxEntries = 0 returns no rows.
                     if (maxEntries > -1) {
                         command.CommandText += " LIMIT 0,"+maxEntries;
                     }
                  
                      command.Parameters.AddWithValue("@Start", start);
                      command.Parameters.AddWithValue("@End", end);
                      command.Parameters.AddWithValue("@Category", category);
                      command.Parameters.AddWithValue("@EventType", eventType);
                      
                      using (var reader = command.ExecuteReader()) {
                          while (reader.Read()) {
                              // The stored timestamp is turned back into a DateTime by parsing its
                              // string form with DateTime.Parse under the current culture.
                              aLog = new Log(DateTime.Parse(reader["TIMESTAMP"].ToString()), 
                                  reader["ACTIONRESOURCEKEY"].ToString(), 
                                  reader["CATEGORY"].ToString(), 
                                  reader["EVENTTYPE"].ToString(), 
                                  reader["ACTIONPARAMS"].ToString());
                              list.Add(aLog);
                          }
                      }
                  }
                  conn.Close();
              }
          } catch(Exception ex) {
            logger.Debug("Error: "+ex);
          }

            return list;
        }
        
        /// <summary>
        /// Not an override. It returns every row with no filter and no ORDER BY, so the row order
        /// is whatever SQLite produces. Unlike the other readers, it casts TIMESTAMP straight to
        /// DateTime. If that cast fails, the exception is caught and logged, and the rows read so
        /// far are returned.
        /// </summary>
        public List<Log> GetAllLogs() {
            List<Log> list = new List<Log>();
            Log aLog = null;
            
            try {
             using (var conn = new SQLiteConnection(connectionString)) {
                 using (var command = conn.CreateCommand()) {
                     conn.Open();
                     command.CommandText = @"SELECT TIMESTAMP, CATEGORY, EVENTTYPE, ACTIONRESOURCEKEY, ACTIONPARAMS FROM tbl_Log";
                     
                     using (var reader = command.ExecuteReader()) {
                         while (reader.Read()) {
                             aLog = new Log((DateTime)reader["TIMESTAMP"], 
                                 reader["ACTIONRESOURCEKEY"].ToString(), 
                                 reader["CATEGORY"].ToString(), 
                                 reader["EVENTTYPE"].ToString(), 
                                 reader["ACTIONPARAMS"].ToString());
                             list.Add(aLog);
                         }
                     }
                 }
                 conn.Close();
             }
           } catch(Exception ex) {
             logger.Debug("Error: "+ex);
           }

           return list;
        }
        
        /// <summary>
        /// Returns every row with FORWARDED = 0, in no set order, and raises lastLogIdToForward to
        /// the highest LOG_ID it sees; it never lowers it. For example, with rows 5, 6 and 7
        /// unforwarded the field becomes 7. If row 8 is saved before SetLogsAsForwarded runs, only
        /// rows 5 to 7 are marked, and row 8 comes back on the next call. On an empty result the
        /// field stays as it was.
        /// </summary>
        public override List<Log> GetLogsToForward() {
            List<Log> list = new List<Log>();
            
            try {
             using (var conn = new SQLiteConnection(connectionString)) {
                 using (var command = conn.CreateCommand()) {
                     conn.Open();
                     command.CommandText = @"
                        SELECT LOG_ID, TIMESTAMP, CATEGORY, EVENTTYPE, ACTIONRESOURCEKEY, ACTIONPARAMS 
                        FROM tbl_Log 
                        WHERE FORWARDED = 0
                      ";
                     
                     using (var reader = command.ExecuteReader()) {
                         while (reader.Read()) {
                             // The cast to long throws if LOG_ID comes back as anything other than
                             // a boxed Int64. The catch below would then return the rows read so
                             // far.
                             lastLogIdToForward = Math.Max(lastLogIdToForward, (long) reader["LOG_ID"]);
                             list.Add(new Log(DateTime.Parse(reader["TIMESTAMP"].ToString()), 
                                 reader["ACTIONRESOURCEKEY"].ToString(), 
                                 reader["CATEGORY"].ToString(), 
                                 reader["EVENTTYPE"].ToString(), 
                                 reader["ACTIONPARAMS"].ToString()));
                         }
                     }
                 }
                 conn.Close();
             }
           } catch(Exception ex) {
             logger.Debug("Error: "+ex);
           }

           return list;
        }

        /// <summary>
        /// Deletes rows whose TIMESTAMP lies between a fixed lower bound and upto, both ends
        /// included, and which belong to any of the given categories. An empty categories array
        /// adds no category filter, so every category in the range is deleted. Any exception,
        /// including one from a null array, is caught and logged.
        /// </summary>
        public override void ClearLogs(DateTime upto, string[] categories) {
            try {
                using (var conn = new SQLiteConnection(connectionString)) {
                    using (var command = conn.CreateCommand()) {
                        conn.Open();
                        command.CommandText = @"
                            DELETE FROM tbl_Log 
                            WHERE (TIMESTAMP BETWEEN @Start AND @End)";

                        if (categories.Length > 0) {
                            command.CommandText += " AND ( ";
                            for (var i = 0; i < categories.Length; i++)
                            {
                              if (i > 0)
                              {
                                 command.CommandText += " OR ";
                              }
                             // Each category gets its own numbered parameter. For example,
                             // {"A","B"} adds " AND (  CATEGORY = @a0 OR  CATEGORY = @a1 )" and
                             // binds "A" to @a0 and "B" to @a1.
                             command.CommandText += $" CATEGORY = @a{i}"; 
                             command.Parameters.AddWithValue($"@a{i}", categories[i]);
                          }
                          command.CommandText += " )";
                        }
                        
                        // The lower bound is a fixed date, so rows with an earlier TIMESTAMP fall
                        // outside BETWEEN and are never deleted.
                        command.Parameters.AddWithValue("@Start", new DateTime(2012,1,1));
                        command.Parameters.AddWithValue("@End", upto);
                        command.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            } catch (Exception e) {
                logger.Debug("Error: ",e);
            }
        }
        
        /// <summary>
        /// Returns at most 100 rows whose date equals today's date as SQLite computes it in local
        /// time, with an exact category and event type match. The default order is LOG_ID
        /// descending, which gives the newest 100 first. Exceptions are logged, and the rows read
        /// before the failure are returned.
        /// </summary>
        public override List<Log> GetInitalLogs(string category, string eventType, string sortColumn, string sortOrder) {
            List<Log> list = new List<Log>();
            Log aLog = null;
            // Here the fallback is upper-case "LOG_ID", while GetLogs uses "log_id"; SQLite treats
            // both spellings as the same column.
            string orderBy = String.IsNullOrEmpty(sortColumn) ? "LOG_ID" : safeSortColumn(sortColumn, "LOG_ID");
            string sortDir = String.IsNullOrEmpty(sortOrder) ? "desc": safeSortOrder(sortOrder, "desc");
                          
            try {
              using (var conn = new SQLiteConnection(connectionString)) {
                  using (var command = conn.CreateCommand()) {
                      conn.Open();
                      command.CommandText = String.Format(@"SELECT TIMESTAMP, CATEGORY, EVENTTYPE, ACTIONRESOURCEKEY, ACTIONPARAMS 
                                                        FROM tbl_Log 
                                                        WHERE DATE(TIMESTAMP) = DATE('now', 'localtime') AND
                                                          CATEGORY = @Category AND
                                                          EVENTTYPE = @EventType ORDER BY {0} {1} LIMIT 0,100", orderBy, sortDir);
                  
                      command.Parameters.AddWithValue("@Category", category);
                      command.Parameters.AddWithValue("@EventType", eventType);
                      
                      using (var reader = command.ExecuteReader()) {
                          while (reader.Read()) {
                              aLog = new Log(DateTime.Parse(reader["TIMESTAMP"].ToString()), 
                                  reader["ACTIONRESOURCEKEY"].ToString(), 
                                  reader["CATEGORY"].ToString(), 
                                  reader["EVENTTYPE"].ToString(), 
                                  reader["ACTIONPARAMS"].ToString());
                              list.Add(aLog);
                          }
                      }
                  }
                  conn.Close();
              }
          } catch(Exception ex) {
            logger.Debug("Error: "+ex);
          }

            return list;
        }
    }
}
