/*
 * Holds one agent's serializable snapshot: disk and version state, a RAM-based specs category,
 * installed software, detected malware, several MD5 strings and a local threat score. The
 * constructor sets defaults and reads total physical memory through a WMI query to pick the specs
 * category. SetInstalledSoftwareStatus adjusts the vulnerable and patched counts, recomputes the
 * score and raises InstalledSoftwareStateChanged. Setting LastScanDate also recomputes the score
 * and calls the delegate fields. SetInstalledSoftwareStatus and SynchInstalledSoftwares share one
 * static lock, while the register and unregister methods take none, and FromSystemState copies
 * both lists into a stats log entry.
 */
namespace Agent.Core.SystemStates
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Diagnostics;
    using Agent.Core.Softwares;
    using StatsLog = Belrabex.Utilities.Logging.StatsLog;

    /// <summary>
    /// Agent's system state.
    /// </summary>
    [DataContract]
    public class SystemState
    {
        /// <summary>
        /// Exposed through AgentVersion; a new instance starts at LATEST and is changed only by
        /// callers.
        /// </summary>
        [DataContract]
        public enum AgentState
        {
            [EnumMember]
            LATEST,
            [EnumMember]
            OUTDATED,
            [EnumMember]
            DOWNLOADING,
            [EnumMember]
            UNKNOWN
        }

        /// <summary>
        /// Stored through DiskSpaceState as callers set it; nothing here derives it from
        /// DiskSpaceAvailable, and it starts at UNKNOWN.
        /// </summary>
        [DataContract]
        public enum FreeDiskSpaceState
        {
            [EnumMember]
            OK,
            [EnumMember]
            LOW,
            [EnumMember]
            CRITICAL,
            [EnumMember]
            UNKNOWN
        }

        [DataContract]
        public enum Connectivity
        {
            [EnumMember]
            UP,
            [EnumMember]
            DOWN,
            [EnumMember]
            LIMITED,
            [EnumMember]
            UNKNOWN
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so the lock serializes status updates and list swaps across every SystemState
        /// instance, not just one.
        /// </summary>
        private static readonly object monitorObject = new object();
        private static object syncUpdateInstalled = new object();

        /// <summary>
        /// Raised by SetInstalledSoftwareStatus after its lock is released, so handlers never run
        /// while the lock is held.
        /// </summary>
        public event InstalledSoftwareStateChangedEventHandler InstalledSoftwareStateChanged;

        // scan date
        private DateTime lastScanDate;

        /// <summary>
        /// These are public delegate fields rather than events, so any holder can replace or clear
        /// them. They carry no DataMember attribute, so they are null on a deserialized instance.
        /// </summary>
        public OnLastScanDateChanged OnLastScanDateChanged;

        // update date
        private DateTime lastUpdateDate;

        /// <summary>
        /// OnSoftwareStateChanged is called from the LastScanDate setter with its exceptions logged
        /// and swallowed; OnSystemStateChanged is called from the LastUpdateDate setter with its
        /// exceptions passed on to the caller.
        /// </summary>
        public OnSoftwareStateChanged OnSoftwareStateChanged;
        public OnSystemStateChanged OnSystemStateChanged;

        /* Agent's disk statictics */
        private float diskSpaceAvailable;

        /* Agent's state */
        private AgentState agentState;

        private FreeDiskSpaceState freeDiskSpaceState;

        private SpecsCategory specsCategory;

        /* Software's state */
        private List<Softwares.BaseSoftware> installedSoftwares;

        /* Malware state */
        private List<Malwares.Malware> detectedMalwares;

        /* Local computer threat score */
        private float localThreatScore;

        /* Monitored software count */
        private int monitoredSoftwareCount;

        /* Monitored malware count */
        private int monitoredMalwareCount;

        /* Patched software count */
        private int patchedSoftwareCount;

        /* Vulnerable software count */
        private int vulnerableSoftwareCount;

        /* Detected malware count */
        private int detectedMalwareCount;

        /// <summary>
        /// Like the internal counts, these carry no DataMember attribute, so a serialization round
        /// trip returns them as zero or null.
        /// </summary>
        private long corpId;

        private string bankerXMLMD5;

        private string patcherXMLMD5;

        private string policyXMLMD5;

        private string engineVersion;

        /// <summary>
        /// The counts start at zero, so the first score computed with no malware is 1.
        /// InitializeSpecsCategory issues a WMI query, so construction waits for that query to
        /// finish.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SystemState()
        {
            // agent state
            this.freeDiskSpaceState = FreeDiskSpaceState.UNKNOWN;
            this.agentState = AgentState.LATEST;
            this.diskSpaceAvailable = 0.0f;

            // software's state
            this.installedSoftwares = new List<BaseSoftware>();
            this.detectedMalwares = new List<Malwares.Malware>();

            InitializeSpecsCategory();
        }

        [DataMember]
        public float DiskSpaceAvailable
        {
            get { return this.diskSpaceAvailable; }
            set { this.diskSpaceAvailable = value; }
        }

        [DataMember]
        public AgentState AgentVersion
        {
            get { return this.agentState; }
            set { this.agentState = value; }
        }

        [DataMember]
        public FreeDiskSpaceState DiskSpaceState
        {
            get { return this.freeDiskSpaceState; }
            set { this.freeDiskSpaceState = value; }
        }

        [DataMember]
        public SpecsCategory SpecsCategory
        {
            get { return this.specsCategory; }
            private set { this.specsCategory = value; }
        }

        [DataMember]
        public DateTime LastScanDate
        {
            get { return this.lastScanDate; }
            set
            {
                // The order matters: the date is stored, the no-argument delegate runs, the score
                // is recomputed, then OnSoftwareStateChanged runs. An exception from the first
                // delegate skips the rest.
                this.lastScanDate = value;
                if (this.OnLastScanDateChanged != null)
                {
                    this.OnLastScanDateChanged();
                }
                // A handler of OnLastScanDateChanged therefore still sees the previous score,
                // while OnSoftwareStateChanged sees the new one.
                this.LocalThreatScore = this.CalculateLocalThreatScore();

                if (this.OnSoftwareStateChanged != null)
                {
                    try
                    {
                        this.OnSoftwareStateChanged(this);
                    }
                    catch (Exception e)
                    {
                        log.Debug("Exception while on SoftwareStateChangedEvent", e);
                    }
                }
                else
                {
                    // The ToString text and hash code identify which instance had no handler
                    // attached.
                    log.Debug("OnSoftwareStateChanged is null " + this + " - System State : " + this.GetHashCode());
                }
            }
        }

        [DataMember]
        public DateTime LastUpdateDate
        {
            get { return this.lastUpdateDate; }
            set
            {
                this.lastUpdateDate = value;
                if (this.OnSystemStateChanged != null)
                {
                    // No try block here, unlike LastScanDate, so a handler's exception surfaces
                    // from the property assignment.
                    this.OnSystemStateChanged(this);
                }
            }
        }

        /// <summary>
        /// SynchInstalledSoftwares replaces this list instead of editing it, so a reference read
        /// earlier no longer reflects later synchronizations.
        /// </summary>
        [DataMember]
        public List<Softwares.BaseSoftware> InstalledSoftwares
        {
            get { return this.installedSoftwares; }
            private set { this.installedSoftwares = value; }
        }

        [DataMember]
        public List<Malwares.Malware> DetectedMalwares
        {
            get { return this.detectedMalwares; }
            private set { this.detectedMalwares = value; }
        }

        [DataMember]
        public float LocalThreatScore
        {
            get { return this.localThreatScore; }
            set { this.localThreatScore = value; }
        }

        /// <summary>
        /// CalculateLocalThreatScore can raise this value as a side effect, so it may differ from
        /// what a caller last assigned.
        /// </summary>
        internal int MonitoredSoftwareCount
        {
            get { return this.monitoredSoftwareCount; }
            set { this.monitoredSoftwareCount = value; }
        }

        internal int MonitoredMalwareCount
        {
            get { return this.monitoredMalwareCount; }
            set { this.monitoredMalwareCount = value; }
        }

        internal int PatchedSoftwareCount
        {
            get { return this.patchedSoftwareCount; }
            set { this.patchedSoftwareCount = value; }
        }

        internal int VulnerableSoftwareCount
        {
            get { return this.vulnerableSoftwareCount; }
            set { this.vulnerableSoftwareCount = value; }
        }

        internal int DetectedMalwareCount
        {
            get { return this.detectedMalwareCount; }
            set { this.detectedMalwareCount = value; }
        }

        /// <summary>
        /// Applies a new status to every installed software entry whose ID matches, then raises
        /// InstalledSoftwareStateChanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInstalledSoftwareStatus(Guid id, BaseSoftware.SoftwareStatus status)
        {
            // The same lock as SynchInstalledSoftwares, which swaps in a new list.
            lock (monitorObject)
            {
                foreach (BaseSoftware software in this.InstalledSoftwares)
                {
                    // The loop does not break, so duplicate IDs are all updated, and the score is
                    // recomputed once per match.
                    if (software.ID == id)
                    {
                        BaseSoftware.SoftwareStatus previousStatus = software.Status;
                        // Only the VULNERABLE to PATCHED transition moves the counts: with 3
                        // vulnerable and 5 patched, it yields 2 and 6. Other transitions change
                        // the status alone.
                        if (previousStatus == BaseSoftware.SoftwareStatus.VULNERABLE && status.Equals(BaseSoftware.SoftwareStatus.PATCHED))
                        {
                            this.VulnerableSoftwareCount = this.VulnerableSoftwareCount - 1;
                            this.PatchedSoftwareCount = this.PatchedSoftwareCount + 1;
                        }
                        software.Status = status;
                        this.LocalThreatScore = this.CalculateLocalThreatScore();
                    }
                }
            }

            // Raised even when no entry matched the ID.
            this.OnInstalledSoftwareStateChanged(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnInstalledSoftwareStateChanged(SystemState systemState)
        {
            if (InstalledSoftwareStateChanged != null)
            {
                InstalledSoftwareStateChanged(this, new InstalledSoftwareStateChangedEventHandlerArgs { SystemState = systemState });
            }
        }

        /// <summary>
        /// Rebuilds the list in the order of the incoming list, so stored entries absent from it
        /// are dropped. Counts and score are not recomputed, and no event is raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SynchInstalledSoftwares(List<BaseSoftware> installedSoftwares)
        {
            lock (monitorObject)
            {
                List<BaseSoftware> updateSoftwares = new List<BaseSoftware>();
                BaseSoftware tempSoftware = null;
                foreach (BaseSoftware software in installedSoftwares)
                {
                    // Contains and IndexOf match through BaseSoftware equality, so the stored
                    // entry found can carry a different status than the incoming one.
                    if (this.InstalledSoftwares.Contains(software))
                    {
                        tempSoftware = this.InstalledSoftwares[this.InstalledSoftwares.IndexOf(software)];
                        if (!tempSoftware.Status.Equals(software.Status))
                        {
                            switch (tempSoftware.Status)
                            {
                                // When the stored entry is PATCHING and the incoming one is
                                // VULNERABLE, the stored instance, with its PATCHING status, is
                                // kept. Every other case, including UNKNOWN, takes the incoming
                                // instance.
                                case BaseSoftware.SoftwareStatus.PATCHING:
                                    // in any case of labeling software vulnerable, update software state to vulnerable
                                    if (software.Status == BaseSoftware.SoftwareStatus.VULNERABLE)
                                    {
                                        updateSoftwares.Add(tempSoftware);
                                    }
                                    else
                                    {
                                        updateSoftwares.Add(software);
                                    }
                                    break;
                                case BaseSoftware.SoftwareStatus.UNKNOWN:
                                    updateSoftwares.Add(software);
                                    break;
                                default:
                                    updateSoftwares.Add(software);
                                    break;
                            }
                        }
                        else
                        {
                            updateSoftwares.Add(software);
                        }
                    }
                    else
                    {
                        updateSoftwares.Add(software);
                    }
                }
                // The swap happens inside the lock so SetInstalledSoftwareStatus never walks a
                // half-built list.
                this.InstalledSoftwares = updateSoftwares;
            }
        }

        /// <summary>
        /// Produces a score of at most 1 where lower means worse. With no malware it stays above
        /// 1/3; with malware it is at most 1/3, so detected malware always ranks below any
        /// vulnerability level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private float CalculateLocalThreatScore()
        {
            log.Debug("Vulnerable Sofware count : " + this.VulnerableSoftwareCount);
            log.Debug("Monitored Sofware count : " + this.MonitoredSoftwareCount);
            // Keeping the monitored count at least one above the vulnerable count avoids division
            // by zero and keeps the vulnerable fraction below 1. With 5 vulnerable and 2
            // monitored, the monitored count becomes 6.
            if (this.MonitoredSoftwareCount < (this.VulnerableSoftwareCount + 1))
            {
                this.MonitoredSoftwareCount = this.VulnerableSoftwareCount + 1;
            }
            float score;

            if (this.DetectedMalwareCount < 1)
            {
                // Example: 3 vulnerable of 10 monitored gives 3 × 2/3 / 10 = 0.2, so the score is
                // 0.8. With 0 vulnerable and 0 monitored, the monitored count becomes 1 and the
                // score is 1.
                score = this.VulnerableSoftwareCount * (2f / 3f) *
                        (1f / this.MonitoredSoftwareCount);
                score = 1 - score;
            }
            else
            {
                // When the monitored malware count is nonzero it cancels out, leaving 1/(3 ×
                // detected). Example: 2 detected and 4 monitored gives (1/3)/4 × (4/2) ≈ 0.167.
                score = 1f / 3f * 1f / this.MonitoredMalwareCount * ((float)this.MonitoredMalwareCount / this.DetectedMalwareCount);
            }

            return score;
        }

        #region Software

        /// <summary>
        /// Takes no lock. The null check covers an instance built by the data contract serializer,
        /// which does not run the constructor, when this member was absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterInstalledSoftware(BaseSoftware software)
        {
            if (this.InstalledSoftwares == null)
            {
                this.InstalledSoftwares = new List<BaseSoftware>();
            }

            // Contains relies on BaseSoftware equality, so an entry equal to one already stored is
            // not added twice.
            if (!this.InstalledSoftwares.Contains(software))
            {
                this.InstalledSoftwares.Add(software);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnregisterInstalledSoftare(BaseSoftware software)
        {
            if ((this.InstalledSoftwares != null) && this.InstalledSoftwares.Contains(software))
            {
                this.InstalledSoftwares.Remove(software);
            }
        }

        #endregion

        #region Malware

        /// <summary>
        /// Stores the caller's list itself, so later register and unregister calls change that same
        /// list object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SynchDetectedMalwares(List<Malwares.Malware> detectedMalwares)
        {
            this.DetectedMalwares = detectedMalwares;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterDetectedMalware(Malwares.Malware malware)
        {
            if (this.DetectedMalwares == null)
            {
                this.DetectedMalwares = new List<Malwares.Malware>();
            }

            if (!this.DetectedMalwares.Contains(malware))
            {
                this.DetectedMalwares.Add(malware);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnregisterDetectedMalware(Malwares.Malware malware)
        {
            if ((this.DetectedMalwares != null) && this.DetectedMalwares.Contains(malware))
            {
                this.DetectedMalwares.Remove(malware);
            }
        }

        #endregion

        /// <summary>
        /// Prefixes the type's name from base.ToString, and is used in the debug message when
        /// OnSoftwareStateChanged is missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            string str = base.ToString();
            str += "\nAgentVersion " + this.AgentVersion;
            str += "\nLocalThreatScore : " + this.LocalThreatScore;
            str += "\nLastScanDate : " + this.LastScanDate;
            str += "\nLastUpdateDate : " + this.LastUpdateDate;

            return str;
        }

        /// <summary>
        /// Thresholds are in gigabytes: below 1 is LOW, from 1 up to 2 is MEDIUM, and 2 or more is
        /// HIGH. A failed memory query returns 0, which gives LOW.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeSpecsCategory()
        {
            double RAM = GetMemoryCapacity();
            if (RAM < 1)
                this.SpecsCategory = SpecsCategory.LOW;
            if (RAM >= 1 && RAM < 2)
                this.SpecsCategory = SpecsCategory.MEDIUM;
            if (RAM >= 2)
                this.SpecsCategory = SpecsCategory.HIGH;
        }

        /// <summary>
        /// Returns the values of the property across all matching WMI objects, joined with '|'. The
        /// text "Access denied|" stands in when the whole query fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExecuteManagementQuery(string ClassName, string PropertyName)
        {
            ManagementObjectSearcher Query;
            ManagementObjectCollection QueryCollection;
            String LocalString;
            try
            {
                Query = new ManagementObjectSearcher();
                Query.Query.QueryString = "Select " + PropertyName + " from " + ClassName;
                QueryCollection = Query.Get();
                String Value = string.Empty;
                foreach (ManagementObject mo in QueryCollection)
                {
                    foreach (PropertyData p in mo.Properties)
                    {
                        try
                        {
                            // An empty value becomes "NA". A null value makes ToString throw, and
                            // the catch records "Access denied" for that property.
                            if (string.IsNullOrEmpty(p.Value.ToString()))
                            {
                                p.Value = "NA";
                            }
                            Value += p.Value + "|";
                        }
                        catch (Exception)
                        {
                            Value += "Access denied|";
                        }
                    }
                }
                // Drops the trailing separator. When no object matched, Value is empty and
                // Substring throws, so the outer catch returns "Access denied|".
                LocalString = Value.Substring(0, Value.Length - 1);
            }
            catch
            {
                LocalString = "Access denied|";
            }
            return LocalString;
        }

        /// <summary>
        /// Sums each module's capacity. Example: "4294967296|4294967296" gives 4 + 4 = 8 GB. The
        /// first piece that cannot be parsed, such as "NA" or "Access denied", ends the sum, and
        /// the catch keeps whatever was added before it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private double GetMemoryCapacity()
        {
            double Count = 0;
            try
            {
                String[] MemoryParams = ExecuteManagementQuery("Win32_PhysicalMemory", "Capacity").Split('|');
                foreach (String Param in MemoryParams)
                {
                    Count += ConvertToGB(Param);
                }
            }
            catch (Exception)
            {
            }
            return Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double ConvertToGB(string value)
        {
            // Divides bytes by 1073741824, which still fits in an int. The parse uses the current
            // culture.
            return Convert.ToDouble(value) / (1024 * 1024 * 1024);
        }

        /// <summary>
        /// Each application entry carries its status as the enum member name. Both lists are walked
        /// as they are at the moment of the call, with no lock taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StatsLog.ScanEventStatsLog FromSystemState(String agentId, SystemState systemState)
        {
            // This local name hides the class's static logger inside the method.
            StatsLog.ScanEventStatsLog log = new StatsLog.ScanEventStatsLog(agentId);

            foreach (var software in systemState.InstalledSoftwares)
            {
                log.Applications.Add(new StatsLog.App(software.ID, software.Name, software.Version, software.Status.ToString()));
            }

            foreach (var malware in systemState.DetectedMalwares)
            {
                log.Malware.Add(new StatsLog.Malware(malware.ID, malware.Name, malware.Location, malware.MD5Value));
            }

            return log;
        }

        internal long CorpID
        {
            get
            {
                return this.corpId;
            }
            set
            {
                this.corpId = value;
            }
        }

        internal string BankerXMLMD5
        {
            get
            {
                return this.bankerXMLMD5;
            }
            set
            {
                this.bankerXMLMD5 = value;
            }
        }

        internal string PatcherXMLMD5
        {
            get
            {
                return this.patcherXMLMD5;
            }
            set
            {
                this.patcherXMLMD5 = value;
            }
        }

        internal string PolicyXMLMD5
        {
            get
            {
                return this.policyXMLMD5;
            }
            set
            {
                this.policyXMLMD5 = value;
            }
        }
        internal string EngineVersion
        {
            get
            {
                return this.engineVersion;
            }
            set
            {
                this.engineVersion = value;
            }
        }
    }

    /// <summary>
    /// Carries the SystemState whose installed software status changed, passed by
    /// OnInstalledSoftwareStateChanged as the instance raising the event.
    /// </summary>
    public class InstalledSoftwareStateChangedEventHandlerArgs
    {
        private SystemState systemState;
        public SystemState SystemState
        {
            get
            {
                return this.systemState;
            }
            set
            {
                this.systemState = value;
            }
        }
    }
}
