using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using log4net;
using System.Reflection;
using Belrabex.Utilities;
using Belrabex.Utilities.Configuration;

namespace Agent.Core.Configuration
{
	/// <summary>
	/// Defines the <see cref="SQLiteConfigStorage" />
	/// </summary>
	public class SQLiteConfigStorage
	{

		/// <summary>
		/// Defines the Logger
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region CONSTANTS

		/// <summary>
		/// Defines the SQLITEDBLOCATION
		/// </summary>
		private static readonly string SQLITEDBLOCATION = CommonAlvelioData.SqlLiteConfigDat;

		/// <summary>
		/// Defines the CONNECTIONSTRING
		/// </summary>
		private static readonly string CONNECTIONSTRING = @"Data Source=" + SQLITEDBLOCATION;

		#endregion

		/// <summary>
		/// The Execute
		/// </summary>
		/// <param name="commandText">The commandText<see cref="string"/></param>
		private static void Execute(string commandText)
		{
			// Each statement opens and disposes its own connection.
			using (var dbcon = new SQLiteConnection(CONNECTIONSTRING))
			using (var cmd = dbcon.CreateCommand())
			{
				dbcon.Open();
				cmd.CommandText = commandText;
				cmd.ExecuteNonQuery();
			}
		}

		#region CreateDatabase

		/// <summary>
		/// The CREATEDATABASEIFNOTEXIST
		/// </summary>
		private static void CREATEDATABASEIFNOTEXIST(bool retry = true)
		{
			try
			{
				// IF NOT EXISTS makes this repeatable on a file that already has the table.
				Execute(@"CREATE TABLE IF NOT EXISTS Configurations(
                                                                    X I N TEXT PRIMARY KEY NOT NULL,
                                                                   R E P I ON TEXT
                                                                 , B X I CY BLOB
                                                                 , D N G ST BLOB);");
			}
			catch (Exception ex)
			{
				Logger.Debug("An error occurred creating Configurations table", ex);
				// A malformed-image error makes the method call itself once more with a fresh
				// connection; other errors, and a second failure, are only logged.
				if (retry && ex.Message.ToLower().IndexOf("database disk image is malformed") > 0)
				{
					CREATEDATABASEIFNOTEXIST(false);
				}
			}
		}

		/// <summary>
		/// The CREATEDATABASEIFNOTEXISTWAL
		/// </summary>
		private static void CREATEDATABASEIFNOTEXISTWAL(bool retry = true)
		{
			try
			{
				// WAL mode is stored in the database file, so it persists for later connections.
				Execute(@"
                            PRAGMA journal_mode=WAL;");
			}
			catch (Exception ex)
			{
				Logger.Debug("An error occurred CreateDatabaseIfNotExistWal" + ex);
				if (retry && ex.Message.ToLower().IndexOf("database disk image is malformed") > 0)
				{
					CREATEDATABASEIFNOTEXISTWAL(false);
				}
			}
		}

		/// <summary>
		/// The CREATEDATABASEIFNOTEXISTSYNCHRONOUS
		/// </summary>
		private static void CREATEDATABASEIFNOTEXISTSYNCHRONOUS(bool retry = true)
		{
			try
			{
				Execute(@"
                            PRAGMA synchronous=NORMAL;");
			}
			catch (Exception ex)
			{
				Logger.Debug("An error occurred CreateDatabaseIfNotExistSynchronous" + ex);
				if (retry && ex.Message.ToLower().IndexOf("database disk image is malformed") > 0)
				{
					CREATEDATABASEIFNOTEXISTSYNCHRONOUS(false);
				}
			}
		}

		/// <summary>
		/// The CreateConfigurationDb
		/// </summary>
		public static void CreateConfigurationDb()
		{
			// Setup runs only when the file is absent; an existing file, even an empty one, is
			// left without the table.
			if (!File.Exists(SQLITEDBLOCATION))
			{
				Logger.DebugFormat("SQLite DB didn't exist. New DB will be created at {0}", SQLITEDBLOCATION);
				// The handle is closed at once so SQLite can open the file.
				File.Create(SQLITEDBLOCATION).Close();
				CREATEDATABASEIFNOTEXIST();
				CREATEDATABASEIFNOTEXISTWAL();
				CREATEDATABASEIFNOTEXISTSYNCHRONOUS();
			}
			else
			{
				Logger.DebugFormat("SQLite DB exist. New DB will not be created at {0}", SQLITEDBLOCATION);
			}
		}

		#endregion

		#region DELETE Methods

		/// <summary>
		/// The DeleteAllConfigurations
		/// </summary>
		private static void DeleteAllConfigurations()
		{
			try
			{
				Execute("DELETE FROM Configurations");
			}
			catch (Exception ex)
			{
				// Failures go to Trace, not the log4net logger, and are not rethrown.
				Trace.WriteLine("SQLITE Executione Query error: " + ex);
			}
		}

		#endregion

		#region CONSTRUCTOR

		/// <summary>
		/// Initializes a new instance of the <see cref="SQLiteConfigStorage"/> class.
		/// </summary>
		public SQLiteConfigStorage()
		{
		}

		#endregion
	}
}
