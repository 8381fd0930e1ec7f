/*
 * Copies a software's installer into the agent's temp directory, optionally checks its MD5 against
 * a list of accepted sums, and runs it by one of three routes: a scripted list of typed commands,
 * a fixed extract-uninstall-msiexec sequence, or a single launch built from a parameter string.
 * Each route records the process result in ExitCode and State, and PatchingSuccessful judges
 * ExitCode against the software's expected success code. Start then removes or renames the
 * installer files and raises OnCompleted. The private helpers that launch the installer read
 * _localInstallerPathUnique, which only Start assigns, so Start is the entry point.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Agent.Core.Configuration;
using Agent.Core.Logging;
using Agent.Core.Softwares;
using Belrabex.Utilities;
using log4net;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;

#endregion

namespace Agent.Core.Patching
{
	public class PatchingProcess
	{
		#region Static Fields

		/// <summary>
		/// One logger is shared by all instances and named after the declaring type.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		#endregion

		/// <summary>
		/// A new instance starts as FAILED; only a finished process or a matching restart code
		/// changes it.
		/// </summary>
		public enum PatcherState
		{
			OK,
			REQUIRES_RESTART,
			FAILED
		}

		#region Fields

		/// <summary>
		/// Writes coded events to both the user and the user-stats categories.
		/// </summary>
		private readonly LogWorker _logWorker = LogWorker.Instance();

		/// <summary>
		///     Variable to store the path of the patch on the host machine
		/// </summary>
		private string _localInstallerPathUnique;

		/// <summary>
		/// Invoked once at the end of Start with this instance, including after a caught exception.
		/// </summary>
		public OnCompleted OnCompleted;

		#endregion

		#region Constructors

		[MethodImpl(MethodImplOptions.NoInlining)]
		public PatchingProcess(BaseSoftware software) {
			Software = software;
			// -1 and FAILED mean that a run which never launches a process still reports failure.
			ExitCode = -1;
			State = PatcherState.FAILED;
		}

		#endregion

		#region Public Properties

		public BaseSoftware Software { [MethodImpl(MethodImplOptions.NoInlining)]
		get; [MethodImpl(MethodImplOptions.NoInlining)]
		private set; }

		public PatcherState State { [MethodImpl(MethodImplOptions.NoInlining)]
		get; [MethodImpl(MethodImplOptions.NoInlining)]
		private set; }

		public int ExitCode { [MethodImpl(MethodImplOptions.NoInlining)]
		get; [MethodImpl(MethodImplOptions.NoInlining)]
		private set; }

		public bool PatchingSuccessful {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				// An expected code of -1 accepts any exit code. For example, with an expected 0
				// and an exit of 3010 this is false, unless a RESTARTCODE command of 3010 has
				// already rewritten ExitCode to 0.
				return Software.InstallSuccessExitCode == -1 ||
				 ExitCode.Equals(Software.InstallSuccessExitCode);
			}
		}

		/// <summary>
		/// Set only when an MD5 check is required and no listed checksum matches.
		/// </summary>
		public bool FileCorrupted { [MethodImpl(MethodImplOptions.NoInlining)]
		get; [MethodImpl(MethodImplOptions.NoInlining)]
		private set; }

		#endregion

		#region Public Methods and Operators

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start() {
			try {
				string fileName = Path.GetFileName(Software.LocalInstallerPath) ?? "";
				// The copy keeps the source file name, so a repeated run targets the same temp
				// path, and the overwrite flag on the copy lets it replace what is already there.
				_localInstallerPathUnique = Path.Combine(Constants.Directories.Temp, fileName);

				if (!Directory.Exists(Constants.Directories.Temp)) {
					Directory.CreateDirectory(Constants.Directories.Temp);
				}

				bool md5check = false;
				File.Copy(Software.LocalInstallerPath, _localInstallerPathUnique, true);

				string checksumNew = string.Empty;

				// The read-share handle stays open while the installer runs, so the temp copy can
				// be read but not replaced during installation.
				using (FileStream fs = File.Open(_localInstallerPathUnique, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					// Check the file's apparent corruption by comparing its own sum with the assumed sum.
					if (Software.RequiresMD5Check) {
						// Both sides are lowercased, so hex case does not matter. A match against
						// any one entry is enough.
						checksumNew = SecurityUtility.CalculateChecksum(_localInstallerPathUnique).ToLower();

						foreach (BaseSoftware.CheckSum check in Software.CheckSumList) {
							if (check.CheckSumValue.ToLower() == checksumNew) {
								md5check = true;
							}
						}
					}

					// When no check is required, installation goes ahead without computing a
					// checksum.
					if (!Software.RequiresMD5Check || md5check) {
						log.Debug(string.Format("Patching {0}", _localInstallerPathUnique));

						// A non-empty command list takes priority over the name-based choice of
						// route.
						if (Software.InstallParameterList.Count > 0) {
							PerformInstallation();
						}
						else {
							if (Software.Name == Constants.Literals.QuickTime) {
								CustomInstallation();
							}
							else {
								NonManagedInstallation();
							}
						}

						// FAILED also covers cases where no process ran at all, such as a checksum
						// mismatch inside CustomInstallation.
						if (State == PatcherState.FAILED) {
							_logWorker.WriteToLog("MULTIPATCH_001", Software.Name + " has failed to install " + Software.Version,
							                      LogCategory.USER, LogEventType.PATCHER);
						}

						log.Debug(string.Format("ExitCode is {0}", ExitCode));

						if (Software.RequiresFlagging) {
							// The flag is written whatever the outcome of the install.
							FlagVersion(Software.Name, Software.Version);
						}

						// PatchingSuccessful can report true here while State is FAILED when the
						// expected code is -1.
						log.Info(string.Format("Patching of {0} has completed with success={1}, state={2}, exit code={3}, expected exit code={4}",
						                       Software.Name,
						                       PatchingSuccessful, State, ExitCode, Software.InstallSuccessExitCode));
					}
					else {
						log.WarnFormat("MULTIPATCH_024: MD5 checksum for {0} patch file ({1}) does not match any value from "
						               + "[{2}]. Cancelling installation and not deleting installation file.",
						               Software.Name,
						               string.Join(", ", Software.CheckSumList.Select((BaseSoftware.CheckSum c) => c.CheckSumValue)),
						               checksumNew);
						FileCorrupted = true;
					}
				}

				// It is necessary to delete the file because the File Stream has to be closed.
				if (PatchingSuccessful || FileCorrupted) {
					// The source installer is kept after a failed install and removed after
					// success or corruption. ExecuteDelete also applies temp and %NAME%
					// substitution to this path.
					ExecuteDelete(Software.LocalInstallerPath);
				}

				if (!FileCorrupted) {
					ExecuteDelete(_localInstallerPathUnique);
				}
				else {
					// rename corrupted file
					string corruptedInstallerName = _localInstallerPathUnique + ".corrupted." + Guid.NewGuid();
					// The GUID suffix keeps repeated corrupt copies of the same installer from
					// colliding.
					File.Move(_localInstallerPathUnique, corruptedInstallerName);
					log.WarnFormat("Renamed corrupted installer to {0}", corruptedInstallerName);
				}
			}
			catch (Exception ex) {
				// Any exception is logged and swallowed, including one from the copy, the launch,
				// a KILL or the rename. State and ExitCode keep whatever values they had reached.
				log.Warn("MULTIPATCH_025: Exception while trying to apply " + Software.Name + " Patch.", ex);
			}

			if (OnCompleted != null) {
				OnCompleted(this);
			}
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PerformInstallation() {
			// Commands run in list order. RESTARTCODE compares against the ExitCode already set,
			// so it only matches when it follows the WAIT or other step that produced that code.
			// Unlisted command types are ignored.
			foreach (BaseSoftware.InstallParameter parameter in Software.InstallParameterList) {
				switch (parameter.CommandType) {
				case BaseSoftware.CommandType.WAIT:
					ExecuteWait(parameter.CommandArgument);
					break;

				case BaseSoftware.CommandType.SHELL:
					ExecuteShell(parameter.CommandArgument);
					break;

				case BaseSoftware.CommandType.KILL:
					ExecuteKill(parameter.CommandArgument);
					break;

				case BaseSoftware.CommandType.DELETE:
					ExecuteDelete(parameter.CommandArgument);
					break;

				case BaseSoftware.CommandType.COPY:
					ExecuteCopy(parameter.CommandArgument, false);
					break;

				case BaseSoftware.CommandType.MOVE:
					ExecuteCopy(parameter.CommandArgument, true);
					break;

				case BaseSoftware.CommandType.RESTARTCODE:
					ParseRestartCode(parameter.CommandArgument);
					break;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ExecuteCopy(string value, bool removeSource) {
			// The argument has the form source>destination, after temp-literal and %NAME%
			// substitution.
			string val = new StringBuilder(value)
				.Replace(Constants.Literals.Temp, Constants.Directories.Temp)
				.ToString();

			val = InsertEnvironmentVariables(val);
			// example: C:\Application Data\Database\*.bck>C:\Application Data\Database

			string[] vals = val.Split('>');
			// Without a '>' the command does nothing. Anything after a second '>' is ignored.
			if (vals.Length.Equals(1)) {
				return;
			}

			string copy = vals[0].Trim();
			string paste = vals[1].Trim();
			try {
				// The destination is replaced only by a source that exists as a folder or a file.
				if (Directory.Exists(copy) || File.Exists(copy)) {
					// An existing destination is removed first, because File.Copy here does not
					// overwrite. The same happens before a directory copy.
					ExecuteDelete(paste);
				}

				// The directory and file branches are checked separately. After a directory move
				// the source no longer exists, so the file branch is skipped.
				if (Directory.Exists(copy)) {
					Computer computer = new Computer();

					computer.FileSystem.CopyDirectory(copy, paste);

					if (removeSource) {
						Directory.Delete(copy, true);
					}
				}

				if (File.Exists(copy)) {
					File.Copy(copy, paste);

					if (removeSource) {
						File.Delete(copy);
					}
				}
			}
			catch (Exception ex) {
				// A failed copy is logged and the remaining commands still run.
				log.Warn("MULTIPATCH_026: Failed to complete File/Folder Copy/Move => " + value, ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ExecuteWait(string value) {
			try {
				// With an empty argument, the temp copy runs with no arguments and no timeout.
				ProcessStartInfo startInfo = new ProcessStartInfo
				                             {
				                             	FileName                = _localInstallerPathUnique,
				                             	CreateNoWindow          = true,
				                             	UseShellExecute         = false,
				                             	RedirectStandardOutput  = false,
				                             	RedirectStandardError   = false,
				                             	WindowStyle             = ProcessWindowStyle.Hidden
				                             };

				int timeout = 0;
				if (string.IsNullOrEmpty(value) == false) {
					// A token such as "timeout:60000" may appear anywhere. It is removed and its
					// digits become the wait in milliseconds. Digits too large for an int make
					// Convert throw, and the catch below logs it.
					Match m = Regex.Match(value, @"(timeout:(?<timeoutvalue>\d+))", RegexOptions.IgnoreCase);
					if (m.Success) {
						string timeoutValue = m.Groups["timeoutvalue"].Value;
						timeout = Convert.ToInt32(timeoutValue);
						value = value.Replace(m.Value, "").Trim();
					}
					// Splits on single spaces, so quoting is not honoured. For "timeout:60000
					// setup.exe /q", FileName becomes setup.exe and Arguments becomes "/q".
					string[] strings = value.Split(' ');
					startInfo.FileName = (strings[0].CompareTo(Constants.Literals.localInstaller)) == 0
						                             ? _localInstallerPathUnique
					                             	: strings[0];

					StringBuilder formed = new StringBuilder();

					for (int i = 1; i < strings.Length; i++) {
						// Inside an argument the installer literal becomes the quoted temp path,
						// so paths containing spaces stay one argument.
						string val = new StringBuilder(strings[i])
							.Replace(Constants.Literals.Temp, Constants.Directories.Temp)
							.Replace(Constants.Literals.localInstaller, @"""" + _localInstallerPathUnique + @"""")
							.ToString().Trim();

						val = InsertEnvironmentVariables(val);
						formed.AppendFormat(" {0}", val);
					}
					startInfo.Arguments = formed.ToString().Trim();
				}

				log.DebugFormat("patch patching start exe={0} , params={1}, workingDir={2}", startInfo.FileName, startInfo.Arguments,
				                startInfo.WorkingDirectory);

				using (Process package = Process.Start(startInfo)) {
					if (package != null) {
						// A timeout of 0 waits indefinitely.
						if (timeout == 0)
							package.WaitForExit();
						else
						{
							package.WaitForExit(timeout);
						}

						// A process still running after the timeout is asked to close its main
						// window if it responds, and is killed otherwise.
						if (!package.HasExited) {
							if (package.Responding) {
								package.CloseMainWindow();
							}
							else {
								package.Kill();
							}
						}
						else {
							// These events are written whenever the process exited within the
							// wait.
							_logWorker.WriteToLog("MULTIPATCH_027", Software.Name + " has exited from timeout " + Software.Version,
							                      LogCategory.USER, LogEventType.PATCHER);
							//non disruptive event for stats
							_logWorker.WriteToLog("MULTIPATCH_0027_W", Software.Name + " has exited from timeout " + Software.Version,
							                      LogCategory.USER_STATS, LogEventType.PATCHER);
						}

						ExitCode = package.ExitCode;
						// Unlike PatchingSuccessful, there is no -1 shortcut here: an expected
						// code of -1 yields FAILED unless the process itself returns -1.
						State = ExitCode.Equals(Software.InstallSuccessExitCode) ? PatcherState.OK : PatcherState.FAILED;
					}
				}
			}
			catch (Exception ex) {
				log.Warn("MULTIPATCH_028: Failed to complete Wait command => " + value, ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ExecuteShell(string value) {
			try {
				// No FileName is set unless a value is given, so an empty command launches
				// nothing.
				ProcessStartInfo startInfo = new ProcessStartInfo
				                             {
				                             	CreateNoWindow          = true,
				                             	UseShellExecute         = false,
				                             	RedirectStandardOutput  = false,
				                             	RedirectStandardError   = false,
				                             	WindowStyle             = ProcessWindowStyle.Hidden
				                             };

				if (string.IsNullOrEmpty(value) == false) {
					// Launch Shell: %SystemRoot%\system32\cmd.exe
					string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
					// The value is passed to cmd.exe /C after %NAME% substitution only. The temp
					// literal is not replaced here.
					startInfo.FileName = systemPath + @"\cmd.exe";
					string val = InsertEnvironmentVariables(value).Trim();
					startInfo.Arguments = @"/C " + val;

					using (Process package = Process.Start(startInfo)) {
						if (package != null) {
							package.WaitForExit();
						}
					}
				}
			}
			catch (Exception ex) {
				log.Warn("MULTIPATCH_029: Failed to complete Shell command => " + value, ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ParseRestartCode(string exitCode) {
			// Compares as strings after trimming the argument, so " 3010 " matches an ExitCode of
			// 3010. On a match the code is rewritten to the success code, and PatchingSuccessful
			// then becomes true.
			if (ExitCode.ToString() == exitCode.Trim()) {
				State = PatcherState.REQUIRES_RESTART;
				ExitCode = Software.InstallSuccessExitCode;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ExecuteKill(string value) {
			// GetProcessesByName expects the name without ".exe". Only the first matching process
			// is killed. An exception here is not caught locally, so it ends the whole command
			// list through Start's catch.
			Process[] ps = Process.GetProcessesByName(value);

			if (ps.Length > 0) {
				if (ps[0] != null) {
					ps[0].Kill();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ExecuteDelete(string value) {
			// Directories are deleted recursively. A missing path is only logged, and failures are
			// swallowed so patching continues.
			string str = new StringBuilder(value)
				.Replace(Constants.Literals.Temp, Constants.Directories.Temp)
				.ToString();

			str = InsertEnvironmentVariables(str);

			try {
				if (Directory.Exists(str)) {
					Directory.Delete(str, true);
				}
				else {
					if (File.Exists(str)) {
						File.Delete(str);
					}
					else {
						log.DebugFormat("MULTIPATCH_030: Cannot delete [{0}] because it neither exists as a file nor as a directory.",
						                str);
					}
				}
			}
			catch (Exception ex) {
				log.Debug("Failure to delete file/folder, continuing patch" + ex.Message);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string InsertEnvironmentVariables(string str) {
			// %NAME% tokens are resolved through Constants.Directories.GetPath, not the process
			// environment. Tokens that resolve to null or empty are left in place. For example,
			// "%X%\a" becomes "C:\b\a" only if GetPath("X") returns "C:\b".
			MatchCollection matches = Regex.Matches(str, "(%([A-Z_0-9]*)%)", RegexOptions.IgnoreCase);

			foreach (Match m in matches) {
				string path = Constants.Directories.GetPath(m.Groups[2].Value);
				if (!string.IsNullOrEmpty(path)) {
					str = str.Replace(m.Value, path);
				}
			}

			return str;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void FlagVersion(string name, string version) {
			// Opens the HKLM key for writing and creates it if it is missing.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.Registry.FlaggingStoragePath, true)
			                  ?? Registry.LocalMachine.CreateSubKey(Constants.Registry.FlaggingStoragePath)) {
				if (key != null) {
					// The value name is name-version, and each flagging overwrites it with a new
					// GUID.
					key.SetValue(name + "-" + version, Guid.NewGuid().ToString());
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void NonManagedInstallation() {
			// Without InstallParameters, the temp copy runs with no arguments.
			ProcessStartInfo startInfo = new ProcessStartInfo
			                             {
			                             	FileName                = _localInstallerPathUnique,
			                             	CreateNoWindow          = true,
			                             	UseShellExecute         = false,
			                             	RedirectStandardOutput  = false,
			                             	RedirectStandardError   = false,
			                             	WindowStyle             = ProcessWindowStyle.Hidden
			                             };

			if (string.IsNullOrEmpty(Software.InstallParameters) == false) {
				// Parsed like a WAIT argument, but with no timeout token and no %NAME%
				// substitution.
				string[] strings = Software.InstallParameters.Split(' ');
				startInfo.FileName = (strings[0].CompareTo(Constants.Literals.localInstaller)) == 0
					                             ? _localInstallerPathUnique
				                             	: strings[0];

				StringBuilder formed = new StringBuilder();

				for (int i = 1; i < strings.Length; i++) {
					StringBuilder param = new StringBuilder(strings[i]);
					param.Replace(Constants.Literals.Temp, Constants.Directories.Temp);
					param.Replace(Constants.Literals.localInstaller, @"""" + _localInstallerPathUnique + @"""");
					formed.AppendFormat(" {0}", param);
				}

				startInfo.Arguments = formed.ToString().Trim();

				// The name check ignores case, and only the first Skype process is killed. This
				// happens only when parameters are present.
				if (Software.Name.ToLower() == "skype") {
					//kill skype
					Process[] ps = Process.GetProcessesByName("Skype");

					if (ps.Length > 0) {
						if (ps[0] != null) {
							ps[0].Kill();
						}
					}
				}
			}

			// Waits without a timeout, so a hung installer blocks Start.
			using (Process package = Process.Start(startInfo)) {
				if (package != null) {
					package.WaitForExit();

					_logWorker.WriteToLog("MULTIPATCH_0033", Software.Name, LogCategory.USER, LogEventType.PATCHER);
					ExitCode = package.ExitCode;

					State = ExitCode.Equals(Software.InstallSuccessExitCode) ? PatcherState.OK : PatcherState.FAILED;
				}
			}
		}

		// New Protocol for Flash Player Patching
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CustomInstallation() {
			// Compared against the single Software.MD5 value, not the checksum list. A mismatch
			// returns with State still FAILED.
			if (SecurityUtility.CalculateChecksum(_localInstallerPathUnique).ToLower() != Software.MD5.ToLower()) {
				log.Debug("FFDR Protocol::Hash search Failed, FFDR Protocol Aborted for file" + _localInstallerPathUnique);
				return;
			}

			// The installer is run with "-s -d" and the temp directory, and the next two steps
			// expect their files to be in that directory.
			string arguments = string.Format("-s -d {0}", Constants.Directories.Temp);
			ProcessStartInfo extractStartInfo = new ProcessStartInfo
			                              {
			                              	FileName        = _localInstallerPathUnique,
			                              	Arguments       = arguments,
			                              	UseShellExecute = false,
			                              	Verb            = "runas"
			                              };
			using (Process package = Process.Start(extractStartInfo)) {
				if (package != null) {
					package.WaitForExit();

					_logWorker.WriteToLog("MULTIPATCH_0029", Software.Name, LogCategory.USER, LogEventType.PATCHER);
					// State reflects only this extraction step. The exit codes of the uninstaller
					// and msiexec are never read.
					ExitCode = package.ExitCode;
					State = ExitCode.Equals(Software.InstallSuccessExitCode) ? PatcherState.OK : PatcherState.FAILED;
				}

				// The uninstaller is run silently and writes its log into the temp directory.
				arguments = string.Format("/S /L{0}\\flash_uninstall_log.log", Constants.Directories.Temp);
				ProcessStartInfo uninstallStartInfo = new ProcessStartInfo
				                              {
				                              	FileName        = Constants.Directories.Temp + @"\flashuninstaller.exe",
				                              	Arguments       = arguments,
				                              	UseShellExecute = false,
				                              	Verb            = "runas"
				                              };

				using (Process uninstaller = Process.Start(uninstallStartInfo)) {
					if (uninstaller != null) {
						uninstaller.WaitForExit();
					}
				}

				// msiexec installs the extracted package for all users and writes a verbose log to
				// the temp directory.
				arguments =
					string.Format(
					              "/i {0}\\flashinstaller.msi /qr ALLUSERS=1 LICENSE_TYPE=0 EULA=1 /L* {0}\\flash_install_log.log",
					              Constants.Directories.Temp);
				ProcessStartInfo installStartInfo = new ProcessStartInfo
				                              {
				                              	FileName        = @"msiexec.exe",
				                              	Arguments       = arguments,
				                              	UseShellExecute = false,
				                              	Verb            = "runas"
				                              };
				using (Process installer = Process.Start(installStartInfo)) {
					if (installer != null) {
						installer.WaitForExit();
					}
				}
				// Cleanup runs even when the extraction process failed to start.
				CleanFFDRTempFiles(Constants.Directories.Temp);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void CleanFFDRTempFiles(string installdir) {
			// Each of the four fixed names is deleted if present. A missing one is only logged.
			ExecuteDelete(installdir + @"\flashinstaller.exe");
			ExecuteDelete(installdir + @"\flashinstaller.msi");
			ExecuteDelete(installdir + @"\flashplayer.xpi");
			ExecuteDelete(installdir + @"\flashuninstaller.exe");
		}

		#endregion
	}
}
