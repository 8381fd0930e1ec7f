/*
 * Collects a system-state snapshot on a timer and publishes it through OnSystemStateChanged. The
 * constructor starts a two-minute timer whose ticks call GetSystemState. That method takes the
 * current state from SystemStateService, adds a free-disk-space rating and the MD5 values from
 * XmlCatalogManager, then raises the event. Disk space is the sum of free space on all local fixed
 * disks reported by WMI, rated against 50 MB and 100 MB thresholds. State is WORKING while a
 * collection runs, and any call that finds it WORKING returns without collecting.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Threading;
using System.Timers;
using Agent.Core.SystemStates;
using Agent.Core.XMLCatalogs;
using log4net;
using Timer = System.Timers.Timer;

namespace Agent.Core.Monitoring
{
    /// <summary>
    ///     The SysMonWorker monitors
    ///     - system state
    ///     - software state
    /// </summary>
    public class SysMonWorker
    {
        public enum WorkerState
        {
            WORKING = 0,
            SLEEPING = 1
        };

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static object syncRoot = new object();
        private readonly Timer systemStateTimer;
        private static SysMonWorker instance;
        public OnLastScanDateChanged OnLastScanDateChanged;
        public OnSoftwareStateChanged OnSoftwareStateChanged;
        public OnSystemStateChanged OnSystemStateChanged;
        /// <summary>
        /// SLEEPING when idle; GetSystemState sets WORKING only for the length of one collection.
        /// </summary>
        public WorkerState State {get; private set; }

        #region critical levels
        /// <summary>
        /// Thresholds in megabytes: below 50 rates CRITICAL, 50 through 100 rates LOW, and above
        /// 100 rates OK.
        /// </summary>
        private long DISK_SPACE_CRITICAL_LOW
        {
            get { return 50L; }
        }

        private long DISK_SPACE_LOW_CRIT_HIGH
        {
            get { return 100L; }
        }
        #endregion
        
        /// <summary>
        /// Creates the shared instance on first access. The constructor is also public, so other
        /// instances, each with its own timer, can be created.
        /// </summary>
        public static SysMonWorker Instance
        {
            get { return instance ?? (instance = new SysMonWorker()); }
        }

        /// <summary>
        /// The timer is enabled at once, so the first collection runs one interval after
        /// construction with no further call.
        /// </summary>
        public SysMonWorker()
        {
            State = WorkerState.SLEEPING;
            systemStateTimer = new Timer();
            systemStateTimer.Interval = 2*60*1000;//2 minutes
            systemStateTimer.Elapsed += SystemStateTimeElasped;
            systemStateTimer.Enabled = true;
        }
        
        /// <summary>
        /// If State is WORKING, the call returns at once without publishing. An exception from the
        /// service, the catalog or the event handler is logged as a warning and nothing more is
        /// published. The finally block always returns State to SLEEPING.
        /// </summary>
        public void GetSystemState()
        {
            SystemState newState = null;
            if (State.Equals(WorkerState.SLEEPING))
            {
                State = WorkerState.WORKING;
                try
                {
                    newState = SystemStateService.Singleton.GetCurrentState();
                    newState.DiskSpaceState = getCriticalDiskSpaceState();
                    newState.BankerXMLMD5 = XmlCatalogManager.Instance.BankerXMLMD5;
                    newState.PatcherXMLMD5 = XmlCatalogManager.Instance.PatcherXMLMD5;
                    if (OnSystemStateChanged != null)
                        OnSystemStateChanged(newState);
                }
                catch (Exception e)
                {
                    log.Warn(@"Error while getting system state for monitors. Error : ", e);
                }
                finally
                {
                    State = WorkerState.SLEEPING;
                }
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so collections run off the
        /// caller's thread.
        /// </summary>
        private void SystemStateTimeElasped(object sender, ElapsedEventArgs e)
        {
            GetSystemState();
        }

        /// <summary>
        /// Traced: 150 MB gives OK, exactly 100 or exactly 50 gives LOW, and 30 gives CRITICAL. A
        /// failed query that yields 0 also gives CRITICAL. Every branch assigns a value, so UNKNOWN
        /// is never returned.
        /// </summary>
        private SystemState.FreeDiskSpaceState getCriticalDiskSpaceState()
        {
            var avlSpaceInMb = totalAvailSpaceInMB();
            var freeSpaceState = SystemState.FreeDiskSpaceState.UNKNOWN;
            if (avlSpaceInMb <= DISK_SPACE_LOW_CRIT_HIGH)
            {
                if (avlSpaceInMb >= DISK_SPACE_CRITICAL_LOW)
                {
                    freeSpaceState = SystemState.FreeDiskSpaceState.LOW;
                }
                else
                {
                    freeSpaceState = SystemState.FreeDiskSpaceState.CRITICAL;
                }
            }
            else
            {
                freeSpaceState = SystemState.FreeDiskSpaceState.OK;
            }
            return freeSpaceState;
        }

        private long totalAvailSpaceInMB()
        {
            long totalFreeSpace = 0;
            try
            {
                // In Win32_LogicalDisk, DriveType 3 selects local fixed disks, and FreeSpace is
                // given in bytes.
                var objQuery = new ObjectQuery("SELECT FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3");
                var objFreeSpace = new ManagementObjectSearcher(objQuery);
                var results = objFreeSpace.Get();

                foreach (ManagementObject disk in results)
                {
                    if (disk["FreeSpace"] != null)
                    {
                        // Each disk is converted to whole megabytes before summing, so fractions
                        // are dropped per disk: 1,572,864 bytes adds 1.
                        totalFreeSpace += Convert.ToInt64(disk["FreeSpace"].ToString())/(1024*1024);
                    }
                }
            }
            catch (Exception e)
            {
                // On failure, the total gathered before the exception, possibly 0, is returned.
                log.Debug(@"Exception occurred in SystemMonitor::totalAvailSpaceInMB()", e);
            }
            return totalFreeSpace;
        }
    }
}
