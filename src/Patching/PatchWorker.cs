/*
 * Finds installed software that a scan marks vulnerable and auto-patchable, queues downloads of
 * its missing patches, and installs each downloaded patch on its own thread, one at a time. Policy
 * subscriptions in the constructor drive WorkerControl for the licence feature and PatchingControl
 * for the patching switch. After a scan date change, PopulatePatchingQueue fills the
 * DownloadManager; OnDownloadCompleted feeds patchingQueue, Patch starts a PatchingProcess, and
 * OnPatchingProcessCompleted calls Patch again. The queue, the history and forceRestartNeeded are
 * shared across these threads under readOnlyLock, and the WORKING and SLEEPING states keep more
 * than one patch from running at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BELRABEX.DownloadManager.Lib;
using BELRABEX.DownloadManager.Lib.FileDownloads;
using Belrabex.Utilities.BlackBoard;
using Belrabex.Utilities.Configuration;
using Belrabex.Utilities.Policy;
using Agent.Core.Configuration;
using Agent.Core.Monitoring;
using Agent.Core.Softwares;
using Agent.Core.SystemStates;

namespace Agent.Core.Patching
{
	/// <summary>
	/// Raised after a successful install with the installed software's ID, the new version and
	/// whether a restart is now required.
	/// </summary>
	public delegate void OnPatchingCompleted(Guid id, string updatedVersion, bool serviceWillStop);

	public delegate void OnPatchingError(Guid id);

	public delegate void OnPatchingHalted(Guid id);

	public delegate void OnPatchingStarted(Guid id);

	/// <summary>
	/// Receives installed software IDs as strings, each mapped to the number of downloads queued
	/// for that software.
	/// </summary>
	public delegate void OnPatchListPopulated(Dictionary<string, int> patchingList);

	/// <summary>
	/// Receives the process names that blocked the install; the patch goes back into the queue.
	/// </summary>
	public delegate void OnPatchingPaused(Guid id, List<string> blockingProcesses);

	/// <summary>
	/// Receives the updater processes found running, which stop all of that software's patches from
	/// being queued in this pass.
	/// </summary>
	public delegate void OnPatchingConflicted(Guid id, List<string> conflictingProcesses);

	/// <summary>
	/// This class will determine all the installed software that needs to be patched or upgraded.
	/// Then will download and install the patches.
	/// </summary>
	public class PatchWorker
	{
		/// <summary>
		/// Patch starts a process only in SLEEPING; it sets WORKING until the process completes,
		/// and DISABLED marks a missing licence feature.
		/// </summary>
		public enum WorkerState
		{
			WORKING,
			SLEEPING,
			DISABLED
		}

		#region Singleton

		/// <summary>
		/// Guards patchingQueue, patchingHistory and forceRestartNeeded. Monitor locks are
		/// reentrant, so OnPatchingProcessCompleted can call Patch while still holding it.
		/// </summary>
		private readonly static object readOnlyLock = new object();

		private static PatchWorker instance;

		/// <summary>
		/// Built on first access with the parameterless constructor, so the shared
		/// BlackBoard.Instance supplies the policies.
		/// </summary>
		public static PatchWorker Instance
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return instance ?? (instance = new PatchWorker()); }
		}

		#endregion

		#region Fields

		private readonly static log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Software whose installer has finished downloading, waiting for Patch; each entry's
		/// Context holds the installed software ID.
		/// </summary>
		private readonly Queue<BaseSoftware> patchingQueue;

		/// <summary>
		/// Per-patch record keyed by patch ID; once Trials reaches PatchingTrialLimit, the patch is
		/// no longer queued until the record goes stale.
		/// </summary>
		private readonly Dictionary<Guid, PatchingHistory> patchingHistory;

		private IBlackBoard blackBoard;

		private PolicyWrapper policy;

		/// <summary>
		/// Set by PatchingControl; when false, PopulatePatchingQueue only considers the update
		/// endpoint software.
		/// </summary>
		private bool patchingEnabled;

		/// <summary>
		/// Software names to skip, replaced whenever the exceptions policy changes.
		/// </summary>
		private ExceptionList exceptions = new ExceptionList();

		/// <summary>
		/// Scan state captured when the licence feature is turned on; its software list and status
		/// setters are used throughout.
		/// </summary>
		private SystemState crntState;

		/// <summary>
		/// Started once on its own thread and reused; its OnStopped event calls Patch so paused
		/// patches can be retried.
		/// </summary>
		private ProcMonWorker procMonWorker;

		private WorkerState state;

		#endregion

		#region Handlers

		public OnPatchingCompleted OnPatchingCompleted;

		public OnPatchingError OnPatchingError;

		public OnPatchingHalted OnPatchingHalted;

		public OnPatchingStarted OnPatchingStarted;

		public OnPatchListPopulated OnPatchListPopulated;

		public OnPatchingPaused OnPatchingPaused;

		public OnPatchingConflicted OnPatchingConflicted;

		#endregion
		#region Constructor

		/// <summary>
		/// Builds the queue and history, then subscribes to the patching-feature and exceptions
		/// policies, whose callbacks do the rest of the setup.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private PatchWorker(IBlackBoard blackBoard = null)
		{
			#region Process initialization

			#region Prepare class fields

			this.patchingQueue = new Queue<BaseSoftware>();
			this.patchingHistory = new Dictionary<Guid, PatchingHistory>();

			this.blackBoard = blackBoard ?? BlackBoard.Instance;
			this.policy = new PolicyWrapper(this.blackBoard);

			#endregion

			#region Add policy listeners

			// Patching Feature
			var deploymentPatchingFeature = this.policy.Get<bool>(Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys.PatchingFeature);
			// The licence flag is applied first, so the worker state and scan subscription exist
			// before the patching switch is set.
			deploymentPatchingFeature.Subscribe(
				(sender, val) =>
				{
					Logger.DebugFormat("PatchingFeature policy setting changed. LicenseFeatureAvailable: {0}  GetValue(): {1}", val.PolicySetting.LicenseFeatureAvailable, val.PolicySetting.GetValue());
					this.WorkerControl(val.PolicySetting.LicenseFeatureAvailable);
					this.PatchingControl(val.PolicySetting.GetValue());
				});

			// Exceptions List
			var exceptionsList = this.policy.Get<ExceptionList>(Belrabex.Utilities.CommonAlvelioData.BlackBoard.PolicyKeys.Exceptions);
			exceptionsList.Subscribe((sender, val) =>
				{
					// The new list is stored before OnExceptionsChanged runs, because that method
					// reads this.exceptions.
					this.exceptions = val.PolicySetting.GetValue();
					this.OnExceptionsChanged();
				});

			#endregion

			#endregion
		}

		/// <summary>
		/// With the licence feature on, it reads the current system state, sets the download limit,
		/// listens for new scans and starts process monitoring once; with it off, it detaches the
		/// listeners and sets DISABLED.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void WorkerControl(bool c)
		{
			if (c)
			{
				ConfigWorker.Instance.ExceptionsChanged += this.OnExceptionsChanged;

				//Patch workers should match the download workers count
				this.crntState = SystemStateService.Singleton.GetCurrentState();
				// Concurrent downloads follow the machine's specs: LOW gives 1, MEDIUM 2 and HIGH
				// 4; any other category leaves the limit as it was.
				switch (this.crntState.SpecsCategory)
				{
					case SpecsCategory.LOW:
						DownloadManager.ConcurrentDownloadLimit = 1;
						break;
					case SpecsCategory.MEDIUM:
						DownloadManager.ConcurrentDownloadLimit = 2;
						break;
					case SpecsCategory.HIGH:
						DownloadManager.ConcurrentDownloadLimit = 4;
						break;
				}

				this.crntState.OnLastScanDateChanged += this.OnLastScanDateChanged;
				// SLEEPING lets Patch start work as soon as a download completes.
				this.State = WorkerState.SLEEPING;

				// The null check keeps the licence toggling on and off from starting a second
				// monitor thread.
				if (this.procMonWorker == null)
				{
					this.procMonWorker = new ProcMonWorker();
					this.procMonWorker.OnStopped += this.OnStopped;
					var procMonThread = new Thread(this.procMonWorker.Start);
					procMonThread.Start();
				}
			}
			else
			{
				// Unsubct from events
				if (this.crntState != null)
				{
					this.crntState.OnLastScanDateChanged -= this.OnLastScanDateChanged;
					this.crntState.OnLastScanDateChanged -= this.OnLastScanDateChanged;
				}
				ConfigWorker.Instance.ExceptionsChanged -= this.OnExceptionsChanged;

				Logger.InfoFormat("PatchWorker: Disabling license feature");
				this.State = WorkerState.DISABLED;
			}
		}

		#endregion

		#region Properties

		public WorkerState State
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return this.state; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set { this.state = value; }
		}

		private PatchingProcess currentPatchingProcess;

		public PatchingProcess CurrentPatchingProcess
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return this.currentPatchingProcess; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set { this.currentPatchingProcess = value; }
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopProcessMonitoring()
		{
			if (this.procMonWorker != null)
			{
				this.procMonWorker.Stop();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnLastScanDateChanged()
		{
			// Each completed scan rebuilds the download list from the new scan results.
			this.PopulatePatchingQueue();
		}

		/// <summary>
		/// Run this to check if there are patches needed then queue that patch.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PopulatePatchingQueue()
		{
			// Held for the whole pass so the history and CurrentPatchingProcess cannot change
			// mid-scan.
			lock (readOnlyLock)
			{
				// Prepare a return type containing the list of softwares in the scan and their initial download counts.
				var retList = new Dictionary<string, int>();

				var installedSoftwares = this.crntState.InstalledSoftwares;

				if (!patchingEnabled)
				{
					// With patching switched off, only the software named BELRABEX UPDATE ENDPOINT
					// (matched case-insensitively through ToUpper) can still be patched.
					installedSoftwares = installedSoftwares.FindAll(c => c.Name.ToUpper().Equals("BELRABEX UPDATE ENDPOINT"));
				}

				foreach (var installedSoftware in installedSoftwares)
				{
					// An entry matches if it equals the software name exactly or in lower case, so
					// an exception written as "foo" also skips "Foo".
					if (this.exceptions.Any(e => e.Equals(installedSoftware.Name) || e.Equals(installedSoftware.Name.ToLower())))
					{
						Logger.InfoFormat("Skipping Software {0} as it is in the exceptions list", installedSoftware.Name);
						continue;
					}

					if (!installedSoftware.Type.Equals(BaseSoftware.SoftwareType.MALWARE) &&
					    installedSoftware.Status.Equals(BaseSoftware.SoftwareStatus.VULNERABLE) &&
					    installedSoftware.CanAutoPatch)
					{
						// Records the downloads already queued for this software before new ones
						// are added; the count is written again after the loop.
						retList[installedSoftware.ID.ToString()] = DownloadManager.GetByContext(installedSoftware.ID).Count;

						if (this.CurrentPatchingProcess != null && this.CurrentPatchingProcess.Software == installedSoftware)
						{
							Logger.DebugFormat("PopulatePatchingQueue: Vulnerable Software is currently being patched. ({0})", installedSoftware.Name);
							continue;
						}

						// Patches are walked in the order returned, and that order becomes the
						// download sequence.
						var patches = SoftwarePatchesService.Singleton.GetPatchesBySoftware(installedSoftware);

						var prevDownloadID = Guid.Empty;
						var sequenceRank = 1;

						foreach (var patch in patches)
						{
							// A missing or stale record is replaced with a fresh one, which also
							// resets its trial count.
							if (!this.patchingHistory.ContainsKey(patch.ID))
							{
								this.patchingHistory[patch.ID] = new PatchingHistory();
							}
							else if (this.patchingHistory[patch.ID].LastUpdated.Add(Belrabex.Utilities.CommonAlvelioData.PatchingHistoryStaleTimeout) < DateTime.UtcNow)
							{
								Logger.DebugFormat("PopulatePatchingQueue: Removing stale patching record.");
								this.patchingHistory[patch.ID] = new PatchingHistory();
							}

							List<string> conflictingProcesses;
							// A running updater conflicts with every patch of this software, so
							// each patch in turn marks the software CONFLICTED and is skipped.
							if (installedSoftware.Updater != null && installedSoftware.Updater.IsRunning(out conflictingProcesses) && conflictingProcesses != null && conflictingProcesses.Count > 0)
							{
								this.crntState.SetInstalledSoftwareStatus(installedSoftware.ID, BaseSoftware.SoftwareStatus.CONFLICTED);

								if (this.OnPatchingConflicted != null)
								{
									this.OnPatchingConflicted(installedSoftware.ID, conflictingProcesses);
								}

								Logger.DebugFormat("PopulatePatchingQueue: Software {0} is in conflict with processes {1}. Aborting patching of patch {0}", installedSoftware.Name, String.Join(",", conflictingProcesses));
								continue;
							}
							if (this.patchingHistory.ContainsKey(patch.ID) && this.patchingHistory[patch.ID].Trials >= Belrabex.Utilities.CommonAlvelioData.PatchingTrialLimit)
							{
								Logger.WarnFormat("PopulatePatchingQueue: Vulnerable Software {0} was not patched for software {1} on {2} trials. Allowing after {2} seconds.",
									patch.Name, installedSoftware.Name, Belrabex.Utilities.CommonAlvelioData.PatchingTrialLimit);
								continue;
							}

							// Installed patches are matched as Name-Version; a patch named KB1
							// with version 2 is looked up as "KB1-2".
							bool patchInstalled = installedSoftware.InstalledKBs.Contains(patch.Name + "-" + patch.Version);

							if (patch.CanAutoPatch && !patchInstalled)
							{
								Logger.DebugFormat("PopulatePatchingQueue: Queuing for download - {4} {0} - {1} for Software: {2}. Prereq: {3}",
									patch.ID, patch.DownloadUrl, installedSoftware.Name, prevDownloadID, patch.Name);

								// The patch ID doubles as the file download ID, which
								// OnDownloadCompleted later uses to find the software.
								var patchFileDownload = new FileDownload(patch.ID, patch.DownloadUrl, Belrabex.Utilities.CommonAlvelioData.AlvelioCommonDataDirectory, ""/*Remote directory*/);
								// Chaining makes each download wait for the previous queued one:
								// the first gets rank 1 and no prerequisite, the second gets rank
								// 2 and the first patch's ID.
								var patchDownloadJob = new FileDownloadJob(patchFileDownload, FileDownloadJob.DownloadPriority.MEDIUM)
								{
									Context = installedSoftware.ID,
									Prerequisite = prevDownloadID,
									SequencetialDownloadRank = sequenceRank
								};

								patchDownloadJob.OnCompleted += OnDownloadCompleted;
								patchDownloadJob.OnError += OnDownloadError;

								// AddDownload can throw for an ID that is already queued; catching
								// it lets the remaining patches still be queued.
								try
								{
									DownloadManager.AddDownload(patchDownloadJob);
								}
								catch (Exception ex)
								{
									// A download with the same id cannot reoccur
									Logger.Warn("PopulatePatchingQueue: Caught exception from AddDownload", ex);
								}

								// Only queued patches move the chain on; installed or
								// non-auto-patchable ones leave the prerequisite and rank
								// unchanged.
								prevDownloadID = patch.ID;
								sequenceRank++;
							}
							else if (patchInstalled)
							{
								Logger.DebugFormat("PopulatePatchingQueue: Already installed : {0} for Software : {1} . Skipping", patch.Name, installedSoftware.Name);
							}
						}
						// The final count includes the new downloads; for example 0 before and 3
						// patches queued gives 3.
						retList[installedSoftware.ID.ToString()] = DownloadManager.GetByContext(installedSoftware.ID).Count;
					}
				}

				if (this.OnPatchListPopulated != null)
				{
					this.OnPatchListPopulated(retList);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void PatchingControl(bool enabled)
		{
			// Stored first, because PopulatePatchingQueue and OnExceptionsChanged read this flag.
			this.patchingEnabled = enabled;
			Logger.Debug("Patching enabled: " + enabled);

			if (!enabled)
			{
				// Downloads are paused, not removed, and each one's context ID is reported as
				// halted so listeners can show it; Resume continues them.
				DownloadManager.Pause();
				foreach (FileDownloadJob download in DownloadManager.GetAll())
				{
					if (this.OnPatchingHalted != null)
						this.OnPatchingHalted(new Guid(download.Context.ToString()));
				}
			}
			else
			{
				DownloadManager.Resume();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnExceptionsChanged()
		{
			Logger.DebugFormat("PatchWorker.OnExceptionsChanged() : confirmed exceptions list changed");

			// Snapshot taken once; each download whose context matches software named in the
			// exceptions is removed, reset to VULNERABLE and reported as halted.
			var allDownloads = DownloadManager.GetAll();

			foreach (var exceptionSoftware in this.exceptions)
			{
				var softwares = SoftwarePatchesService.Singleton.GetSoftwaresByName(exceptionSoftware);
				foreach (var software in softwares)
				{
					foreach (var fileDownload in allDownloads)
					{
						if (fileDownload.Context.ToString() == software.ID.ToString())
						{
							DownloadManager.RemoveDownload(fileDownload.FileDownload.ID);
							this.crntState.SetInstalledSoftwareStatus(new Guid(fileDownload.Context.ToString()), BaseSoftware.SoftwareStatus.VULNERABLE);

							if (this.OnPatchingHalted != null)
							{
								this.OnPatchingHalted(new Guid(fileDownload.Context.ToString()));
							}
						}
					}
				}
			}

			Logger.DebugFormat("PatchWorker.OnExceptionsChanged() : Exceptions Control Halted!");

			// Restarts the download manager after the removals so the remaining jobs continue.
			DownloadManager.Start();
			// Without the licence feature the worker is DISABLED and has no system state to patch from.
			if (this.patchingEnabled && this.State != WorkerState.DISABLED) this.PopulatePatchingQueue();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDownloadCompleted(FileDownloadJob fileDownload)
		{
			// The download ID is the patch ID, so this finds the software the patch belongs to.
			var sw = SoftwarePatchesService.Singleton.GetSoftwareByID(fileDownload.FileDownload.ID);

			Logger.InfoFormat("Download Complete: {0} - {1} from {2}", fileDownload.FileDownload.ID, fileDownload.FileDownload.CompletePath, fileDownload.FileDownload.SourceURL);

			// The queue is shared with Patch, so it is read and changed under the same lock.
			lock (readOnlyLock)
			{
				if (sw != null && !this.patchingQueue.Contains(sw))
				{
					// Context is copied from the download so later status updates target the
					// installed software rather than the patch.
					sw.Context = fileDownload.Context;
					sw.LocalInstallerPath = fileDownload.FileDownload.CompletePath;

					this.patchingQueue.Enqueue(sw);

					Logger.DebugFormat("Queued for patching: Software {0} - {1}", sw.Name, sw.ID);
				}
				else if (sw != null && this.patchingQueue.Contains(sw))
				{
					Logger.DebugFormat("OnDownloadCompleted : Software : {0} is already in the patching queue. Not adding.", sw.Name);
				}
				else if (sw == null)
				{
					Logger.DebugFormat("OnDownloadCompleted: Could not find any software matching this patch: {0} - {1}", fileDownload.FileDownload.Name, fileDownload.FileDownload.ID);
				}
			}

			// Called whether or not anything was queued, so a sleeping worker picks up waiting
			// work.
			this.Patch();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDownloadError(FileDownloadJob fileDownload)
		{
			Logger.WarnFormat("Download Error: file: {0} from {1}", fileDownload.FileDownload.CompletePath, fileDownload.FileDownload.SourceURL);

			// The download context is the installed software ID, which is marked FAILED.
			this.crntState.SetInstalledSoftwareStatus(new Guid(fileDownload.Context.ToString()), BaseSoftware.SoftwareStatus.FAILED);

			// A file whose size does not match is deleted so a later download starts from an empty
			// path.
			if (fileDownload.State == FileDownloadJob.DownloadState.LOCAL_SIZE_DIFFERENT &&
			    File.Exists(fileDownload.FileDownload.CompletePath))
			{
				Logger.DebugFormat("Download error status is due to file size difference, deleting file");
				File.Delete(fileDownload.FileDownload.CompletePath);
			}

			// Keeps the queue moving when a download fails.
			this.Patch();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Patch()
		{
			lock (readOnlyLock)
			{
				// After a patch that needs a restart, nothing more is started;
				// OnPatchingProcessCompleted also skips its call to Patch in that case.
				if (this.forceRestartNeeded)
				{
					Logger.DebugFormat("After service restart required : Patcher will not start any more patching processes. Reboot to resume patching.");
					return;
				}
				// Only one process runs at a time: SLEEPING is required, and the state stays
				// WORKING until OnPatchingProcessCompleted.
				if (this.patchingQueue.Count > 0 && this.State == WorkerState.SLEEPING)
				{
					var patch = this.patchingQueue.Dequeue();
					var sw = SoftwarePatchesService.Singleton.GetSoftwareByID(new Guid(patch.Context.ToString()));

					List<string> blockingProcesses;
					// A running blocker puts the patch back at the end of the queue, marks the
					// software PAUSED and hands its process names to the monitor, whose OnStopped
					// calls Patch again.
					if (sw != null && sw.Blocker != null && sw.Blocker.IsRunning(out blockingProcesses) && blockingProcesses.Count > 0)
					{
						this.patchingQueue.Enqueue(patch);

						Logger.InfoFormat("The software {0} is currently running. Please stop the following process(es) ({1}) to continue.", patch.Name, String.Join(",", blockingProcesses));

						this.crntState.SetInstalledSoftwareStatus(new Guid(patch.Context.ToString()), BaseSoftware.SoftwareStatus.PAUSED);

						if (this.OnPatchingPaused != null)
						{
							this.OnPatchingPaused(new Guid(patch.Context.ToString()), blockingProcesses);
						}

						this.procMonWorker.AddProcesses(sw.Blocker.processNames);
					}
					else
					{
						// Microsoft software or UPDATE.EXE is announced on the blackboard before
						// installing.
						if (sw is BaseMicrosoftSoftware || (sw != null && sw.Name != null && sw.Name.ToUpper().Equals("UPDATE.EXE")))
						{
							this.blackBoard.SetValue(Belrabex.Utilities.CommonAlvelioData.BlackBoard.EventKeys.FundamentalSoftwareUpdate, sw.Name);
						}
						Logger.InfoFormat("Starting patch process for {0}.", patch.Name);

						var patchingProcess = new PatchingProcess(patch)
						{
							OnCompleted = this.OnPatchingProcessCompleted
						};

						// State and CurrentPatchingProcess are set before the thread starts, so
						// PopulatePatchingQueue skips this software and a second Patch call cannot
						// start another process.
						this.State = WorkerState.WORKING;
						this.CurrentPatchingProcess = patchingProcess;
						this.crntState.SetInstalledSoftwareStatus(new Guid(patch.Context.ToString()), BaseSoftware.SoftwareStatus.PATCHING);

						if (this.OnPatchingStarted != null)
						{
							this.OnPatchingStarted(new Guid(patch.Context.ToString()));
						}

						var thread = new Thread(patchingProcess.Start);
						thread.Start();
					}
				}
			}
		}

		/// <summary>
		/// Set from the last successful patch's restart flag; while true, Patch returns without
		/// starting anything.
		/// </summary>
		private bool forceRestartNeeded = false;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnPatchingProcessCompleted(PatchingProcess patchingProcess)
		{
			lock (readOnlyLock)
			{
				// The trial counts both successes and failures, so repeated failures reach
				// PatchingTrialLimit.
				this.patchingHistory[patchingProcess.Software.ID].Trials += 1;

				if (patchingProcess.PatchingSuccessful)
				{
					// A successful patch that needs a restart blocks all later patching.
					this.forceRestartNeeded = patchingProcess.State.Equals(PatchingProcess.PatcherState.REQUIRES_RESTART);

					this.patchingHistory[patchingProcess.Software.ID].Success = true;

					if (this.OnPatchingCompleted != null)
						this.OnPatchingCompleted(new Guid(patchingProcess.Software.Context.ToString()), patchingProcess.Software.Version, this.forceRestartNeeded);

					this.crntState.SetInstalledSoftwareStatus(new Guid(patchingProcess.Software.Context.ToString()),
						BaseSoftware.SoftwareStatus.PATCHED);
				}
				else
				{
					if (this.OnPatchingError != null)
					{
						// A listener exception is logged so the status update and state reset
						// below still run.
						try
						{
							this.OnPatchingError(new Guid(patchingProcess.Software.Context.ToString()));
						}
						catch (Exception ex)
						{
							Logger.Warn("Caught exception while invoking callback", ex);
						}
					}
					this.crntState.SetInstalledSoftwareStatus(new Guid(patchingProcess.Software.Context.ToString()),
						BaseSoftware.SoftwareStatus.FAILED);
					// Removes this software's remaining downloads, including those chained after
					// it, since they depended on it.
					DownloadManager.RemoveDownloadRecursive(patchingProcess.Software.ID);
				}

				// SLEEPING and a cleared current process let the next queued patch start in the
				// Patch call below.
				this.State = WorkerState.SLEEPING;
				this.CurrentPatchingProcess = null;

				if (!this.forceRestartNeeded)
					this.Patch();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnStopped()
		{
			// Blocking processes have stopped, so a paused patch can be tried again.
			this.Patch();
		}

		#endregion
	}
}
