using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Belrabex.Utilities;
using Belrabex.Utilities.Configuration;

namespace Agent.Core.Configuration
{

	/// <summary>
	/// Global Constants for Agent library
	/// </summary>
	public static class Constants
	{
		#region Directory values only available where library is running

		/// <summary>
		/// Dictionary of agl specific folders <see cref="CSIDL"/>
		/// eg Temp,LocalAppdata,CommonAppData,ProgramFilesX86
		/// Key: is the name of the directory in uppercase and value is the full path to the folder of the same
		/// </summary>
		public class Directories
		{
		    //Dimensional dictionary key = {explorer user}* value {subkey value pair}
            private static readonly Dictionary<string, Dictionary<string, string>> _directoriesByUser;
		    /// <summary>
		    /// Resolved once in the static constructor, so every read and write in this process
		    /// uses the same user's entry.
		    /// </summary>
		    private static readonly string _explorerUser;

		    /// <summary>
		    /// Initializes static members of the <see cref="Directories"/> class.
		    /// </summary>
		    static Directories()
		    {
                _directoriesByUser = new Dictionary<string, Dictionary<string, string>>();
		        _explorerUser = SystemFunctions.GetExplorerUser();
		    }

		    /// <summary>
		    /// Defines the <see cref="Temp"/>
		    /// </summary>
		    public static string Temp { get { return GetDirectoryValue("Temp"); } }

		    /// <summary>
			/// The GetPath
			/// </summary>
			/// <param name="subkey">The subkey<see cref="string"/></param>
			/// <returns>The <see cref="string"/></returns>
			public static string GetPath(string subkey) {
                // Lookup is by the uppercased name, so "Temp" and "TEMP" find the same entry; a
                // null subkey throws.
                var value = GetDirectoryValue(subkey);
                if (string.IsNullOrEmpty(value))
                {
                    // Falls back to an environment variable of the same name only when no stored
                    // path exists or it is empty.
                    var envValue = Environment.GetEnvironmentVariable(subkey);
                    if (!string.IsNullOrEmpty(envValue))
                    {
                        value = envValue;
                    }
                }
			    return value;
			}

		    /// <summary>
		    /// The SetValues
		    /// </summary>
		    /// <param name="values">The values<see cref="Dictionary{string, string}"/></param>
		    public static void SetValues(Dictionary<string, string> values) {
		        if (values == null) return;
		        var key = _explorerUser;
		        if (!_directoriesByUser.ContainsKey(key))
		        {
                    _directoriesByUser[key] = new Dictionary<string, string>();
		        }
                // Replaces any earlier map for this user with the caller's dictionary itself; its
                // keys must already be uppercase to be found.
                _directoriesByUser[key] = values;
		    }

		    /// <summary>
		    /// The GetDirectoryValue
		    /// </summary>
		    /// <param name="subkey">The subkey<see cref="string"/></param>
		    /// <returns>The <see cref="string"/></returns>
		    private static string GetDirectoryValue(string subkey)
		    {
		        var key = _explorerUser;
		        if (!_directoriesByUser.ContainsKey(key) || !_directoriesByUser[key].ContainsKey(subkey.ToUpper()))
		        {
		            // An unknown user or name yields an empty string rather than null.
		            return string.Empty;
		        }
		        return _directoriesByUser[key][subkey.ToUpper()];
		    }
        }//End Directories---------------------------------------------
		#endregion

		#region File and folder names
		/// <summary>
		/// Defines file and folder names <see cref="Literals"/>
		/// </summary>
		[ExcludeFromCodeCoverage]
		public class Literals
		{
			/// <summary>
			/// Defines the localInstaller
			/// </summary>
			public static string localInstaller = "LocalInstaller";

			/// <summary>
			/// Defines the QuickTime
			/// </summary>
			public static string QuickTime = Resources.Constants_Literals_Quicktime;

			/// <summary>
			/// Defines the Temp
			/// </summary>
			public static string Temp = "TEMP";
		}
		#endregion

		#region Registry names
		/// <summary>
		/// Defines the <see cref="Registry"/>
		/// </summary>
		[ExcludeFromCodeCoverage]
		public class Registry
		{
			/// <summary>
			/// Defines the FlaggingStoragePath
			/// </summary>
			public static string FlaggingStoragePath = "Software\\Csis\\FlaggingStoragePath";
		}//End Registry----------------------------
		#endregion

		#region Environment values

		/// <summary>
		/// The GenerateEnvs
		/// </summary>
		/// <returns>The <see cref="Dictionary{string, string}"/></returns>
		public static Dictionary<string, string> GenerateEnvs()
		{
			var result = new Dictionary<string, string>();

			// retrieve environment variables
			var environment = Environment.GetEnvironmentVariables();
			foreach (System.Collections.DictionaryEntry entry in environment)
			{
				// Keys are uppercased so GetDirectoryValue can match them.
				result[entry.Key.ToString().ToUpper()] = entry.Value.ToString();
			}

			// retrieve Csidl layer of folders
			var csidls = typeof(CSIDL);
			foreach (var csidl in Enum.GetNames(csidls))
			{
				var csidlValue = (CSIDL)Enum.Parse(csidls, csidl);
				var csidlPath = KnownFolder.GetCsidlFolderPath(csidlValue);
				if (!string.IsNullOrEmpty(csidlPath))
				{
					// CSIDL paths overwrite environment variables of the same uppercase name;
					// empty paths are skipped so they never clear an entry.
					result[csidl.ToUpper()] = csidlPath;
				}
			}

            // retrieve %myappdata%, %appdatalocal%, %downloads%, %pictures%, %video%
		    var osName = SystemFunctions.GetOSName();
		    // Known folders are added only when the lowercased OS name equals one of the two
		    // resource strings, and they override earlier entries with the same name.
		    if (osName.ToLower().Equals(Resources.Constants_GenerateEnvs_windowsvista) || osName.ToLower().Equals(Resources.Constants_GenerateEnvs_windows7)) {
                foreach (var knownFolderId in KnownFolderIds.GetIDList())
		        {
                    var knownFolderPath = KnownFolder.GetKnownFolderPath(knownFolderId.ID);
		            if (!string.IsNullOrEmpty(knownFolderPath))
		            {
		                result[knownFolderId.Name.ToUpper()] = knownFolderPath;
		            }
		        }
		    }

            // return path list
			return result;
		}
		#endregion
	}//End Constants------------------------------------------------
}
