namespace Agent.Core.Softwares
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.Serialization;
    using Agent.Core.XMLCatalogs;
    using Belrabex.Utilities;
    using Microsoft.Win32;

    /// <summary>
    /// This is the base class for any software that is going to be patched by Agent
    /// </summary>
    [KnownType(typeof(GenericSoftware))]
    [KnownType(typeof(BaseMicrosoftSoftware))]
    [KnownType(typeof(MicrosoftWMPSoftware))]
    [KnownType(typeof(MicrosoftMDACSoftware))]
    [KnownType(typeof(MicrosoftIESoftware))]
    [KnownType(typeof(Agent.Core.Malwares.Malware))]
    [DataContractAttribute]
    public abstract class BaseSoftware
    {
        /// <summary>
        /// The logger is named after the declaring type, so subclasses log under this base class's
        /// name.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// builds the collection of patches that are availble for this software
        /// patches are checked against their supported operating systems as well as some other paramters (system language, system type)
        /// </summary>
        /// <param name="application">the com.bigfix.model.applicationApp object that corresponds to this software</param>
        /// <param name="applicationList">the com.bigfix.model.XMLCatalog object that contains the available patch lists for this software</param>
        /// <returns></returns>
        public abstract bool BuildAvailablePatchList(applicationApp application, XMLCatalog applicationList);

        /// <summary>
        /// builds the collection of patches that are installed on this system
        /// </summary>
        /// <returns></returns>
        public abstract bool BuildInstalledPatchList();

        protected string installationFolderPath;

        /// <summary>
        /// the ID of this piece of software, equivalent to the patch's ID in the xml files
        /// </summary>
        [DataMember]
        public Guid ID { get; set; }

        /// <summary>
        /// friendly name of the software product
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// A serialized member with no backing initialization here; it stays null unless a caller
        /// or the deserializer sets it.
        /// </summary>
        [DataMember]
        public List<string> ConflictingAppNames
        {
            set { conflictingAppNames = value; }
            get { return conflictingAppNames; }
        }

        /// <summary>
        /// the version of this software
        /// </summary>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// the system language this software supports, ALL for all available system languages
        /// </summary>
        [DataMember]
        public string Language { get; set; }

        /// <summary>
        /// /// the installation location of this software, as it is found in the registry.
        /// </summary>
        [DataMember]
        public string Location { get; set; }

        /// <summary>
        /// Publisher of the software.
        /// </summary>
        [DataMember]
        public string Manufacturer { get; set; }

        /// <summary>
        /// The members below that lack DataMember are not carried through data contract
        /// serialization and come back as defaults after a round trip.
        /// </summary>
        public string PathRegKey { get; set; }
        public string PathSuffix { get; set; }


        /// <summary>
        /// is the software installed on the system
        /// </summary>
        public bool IsInstalled { get; set; }

        [DataMember]
        public string DownloadUrl
        {
            get; 
            
            set;
        }

        [DataMember]
        public string MD5
        {
            set;
            
            get;
        }

        /// <summary>
        /// if the installer and the patch both need an MD5check, then this will be marked as true
        /// </summary>
        public bool RequiresMD5Check{get;set;} 
        public bool RequiresFlagging { get; set; }

        public CheckSumCollection CheckSumList { get; set; }

        public InstallParameterCollection InstallParameterList { get; set; }

        public string InstallParameters{get;set;}

        public int InstallSuccessExitCode { get; set; }

        public object Uninstall { get; set; }

        /// <summary>
        /// Identify if the patch installer can be installed silently
        /// </summary>
        public string Installation_AutoStart { get; set; }

        /// <summary>
        /// File path on the local machine where the downloaded file is located.
        /// </summary>
        public string LocalInstallerPath { get; set; }

        /// <summary>
        /// KB Identifier
        /// </summary>
        public string KBIdentifier { get; set; }

        /// <summary>
        /// temporary holder for an arbitrary object to either be passed from detection to patching or patching to detection
        /// </summary>
        public Object Context { get; set; }

        /// <summary>
        /// Describes the vulnerability
        /// </summary>
        [DataMember]
        public string VulnerabilityDescription { set; get; }

        [DataMember]
        public List<string> PatchUrls { get; set; }

        [DataMember]
        public SoftwareStatus Status { get; set; }

        [DataMember]
        public SoftwareType Type { get; protected set; }

        [DataMember]
        public bool CanAutoPatch { set; get; }

        public ConflictChecker Updater
        {
            get { return updater; }
            set { updater = value; }
        }

        public ConflictChecker Blocker
        {
            get { return blocker; }
            set { blocker = value; }
        }

        private ConflictChecker updater;
        private ConflictChecker blocker;
        
        private List<string> conflictingAppNames;

        public ArrayList InstalledKBs { get; set; }

        /// <summary>
        /// Current status of the software, whether vulnerable, or already patched, or if the status is unknown etc
        /// </summary>
        [DataContract]
        public enum SoftwareStatus
        {
            /// <summary>
            /// Members are serialized by name, so renaming one breaks reading data written with the
            /// old name.
            /// </summary>
            [EnumMember]
            VULNERABLE,

            [EnumMember]
            INFECTED,

            [EnumMember]
            PATCHED,

            [EnumMember]
            PATCHING,

            [EnumMember]
            CONFLICTED,

            [EnumMember]
            PAUSED,

            [EnumMember]
            FAILED,

            [EnumMember]
            UNKNOWN
        }

        /// <summary>
        /// the type of software that was detected
        /// </summary>
        [DataContract]
        public enum SoftwareType
        {
            [EnumMember]
            MALWARE,

            [EnumMember]
            MICROSOFTIE,

            [EnumMember]
            GENERIC,

            [EnumMember]
            MICROSOFTWMP,

            [EnumMember]
            MICROSOFTMDAC,

            [EnumMember]
            UNKNOWN
        }

        

        /// <summary>
        /// contains a list of md5 checksum values that will be used to check patches once obtained
        /// </summary>
        public class CheckSum
        {
            public string CheckSumValue { get; set; }
        }


        public class CheckSumCollection : List<CheckSum>
        {
        }


        /// <summary>
        /// the enumerated types of install parameters that can be called
        /// </summary>
        public enum CommandType
        {
            /// <summary>
            /// BuildPatchObj maps a catalog cmd to these members by upper-cased name through
            /// Enum.Parse, so renaming or removing a member makes matching catalog entries throw.
            /// </summary>
            WAIT,
            DELETE,
            KILL,
            RESTARTCODE,
            COPY,
            MOVE,
            SHELL,
            UNKNOWN

        }

        /// <summary>
        /// encapsulates a command that is used to assemble the installation  command, this covers any additional parameters that need to be sent to the installer, if there's waiting, killing, deleting, etc
        /// </summary>
        public class InstallParameter
        {
            public InstallParameter()
            {
                // These defaults only survive for parameters built outside BuildPatchObj, which
                // always sets all three fields.
                CommandType = CommandType.UNKNOWN;
                Priority = -1;
                CommandArgument = "";
            }
            //enables us to know how to handle the command in the batch script
            public CommandType CommandType { get; set; }
            //to check in the case of the features we're redirecting to the correct target for the command
            public int Priority { get; set; }
            //the actual command to write in the script
            public string CommandArgument { get; set; }
        }


        /// <summary>
        /// encapsulates all command types like the OR undo lookup to use while we break apart the command and build it as a batch script file.
        /// </summary>
        public class InstallParameterCollection : List<InstallParameter>
        {
        }

        #region Initializers

        /// <summary>
        /// Constructor for BaseSoftware class.
        /// </summary>
        protected BaseSoftware()
        {
            // DataContractSerializer does not run constructors, so a deserialized instance has
            // PatchUrls only if it was in the serialized data.
            PatchUrls = new List<string>();
        }

        /// <summary>
        /// initializes the private fields of the base software class, these properties and private fields are common across all patches
        /// </summary>
        /// <param name="application">the com.bigfix.xmlcatalog.apps.applicationApp object which contains the main fields for this software</param>
        /// <returns></returns>
        protected bool Initialize(applicationApp application)
        {
            bool result = false;

            try
            {
                // Both a malformed id and a null id throw here. The exception is logged and
                // rethrown, so no field below is set when the id is bad.
                ID = new Guid(application.id);
            }
            catch (Exception e)
            {
                Logger.Debug("Invalid GUID for [\"ND NAME"+
                             "/" + application.id+ @"/myapplication/@id"
                             + "Exception: " + e);

                throw;
            }
            

            this.Name = application.displayname;
            this.Version = application.version;
            this.IsInstalled = false;
            // This is only a default; BuildPatchObj overwrites CanAutoPatch from the patch's auto
            // flag.
            this.CanAutoPatch = true;
            this.Language = application.language.ToString();
            this.Location = "";
            this.DownloadUrl = "";
            this.VulnerabilityDescription = "";
            this.InstalledKBs = new ArrayList();
            //Construct conflicted/blocked updaters associated with this application
            if (application.conflicts != null && application.conflicts.Blockers != null)
            {
                if (application.conflicts.Blockers.check != null)
                {
                    // The checker must exist before being passed by ref. The backing field is
                    // passed, not the property, because a property cannot be a ref argument.
                    // Without a check element, Blocker and Updater stay null.
                    this.Blocker = new ConflictChecker();
                    this.BuildConflictWorker(application.conflicts.Blockers.check, ref  this.blocker);
                }
            }
            if (application.conflicts != null && application.conflicts.Updaters != null)
            {

                if (application.conflicts.Updaters.check != null)
                {
                    this.Updater = new ConflictChecker();
                    this.BuildConflictWorker(application.conflicts.Updaters.check, ref  this.updater);
                }
            }
            if (application.vulnerability != null)
            {
                if (application.vulnerability.Value != null)
                {
                    this.VulnerabilityDescription = application.vulnerability.Value;
                }
            }
            // Only INFECTED maps to MALWARE; PATCHED and VULNERABLE both map to GENERIC, and any
            // other text maps to UNKNOWN. A null type throws.
            switch (application.type.ToUpper())
            {
                case "PATCHED":
                    this.Status = SoftwareStatus.PATCHED;
                    this.Type = SoftwareType.GENERIC;
                    break;
                case "VULNERABLE":
                    this.Status = SoftwareStatus.VULNERABLE;
                    this.Type = SoftwareType.GENERIC;
                    break;
                case "INFECTED":
                    this.Status = SoftwareStatus.INFECTED;
                    this.Type = SoftwareType.MALWARE;
                    break;
                case "UNKNOWN":
                    this.Status = SoftwareStatus.UNKNOWN;
                    this.Type = SoftwareType.UNKNOWN;
                    break;
                default:
                    this.Status = SoftwareStatus.UNKNOWN;
                    this.Type = SoftwareType.UNKNOWN;
                    break;
            }

            return result;
        }

        /// <summary>
        /// gets the installation folders by reading the specified Regkey and Regkeysuffix, the returned path is always trimmed to end in a file seperator
        /// </summary>
        /// <param name="application">the com.bigfix.model.application object that corresponds to the current patch being constructed</param>
        /// <returns></returns>
        protected string GetApplicationInstallFolderPath(applicationApp application)
        {
            //dim the sub key is appended to the HKLM, HKCU, etc part of the reg key so as to find the proper subkey value under the HKEY that the user specified
            RegistryKey rootKey = null;
            RegistryKey subkey = null;
            string installpath = null;

            string sPathRegKey = application.path.regkey;
            string sPathSuffix = application.path.suffix;

            if (!String.IsNullOrEmpty(sPathRegKey) && !String.IsNullOrEmpty(sPathSuffix))
            {
                try
                {
                    string RegValue = String.Empty;
                    // The key splits at the first and last backslash. For
                    // "HKLM\SOFTWARE\Vendor\App\InstallDir": hive "HKLM", value name "InstallDir",
                    // full key "SOFTWARE\Vendor\App\InstallDir", and key path
                    // "SOFTWARE\Vendor\App". With no backslash, Substring receives -1 and throws;
                    // the catch below then makes the method return null.
                    string RegHkey = sPathRegKey.Substring(0, sPathRegKey.IndexOf("\\"));
                    string RegKeyName = sPathRegKey.Substring(sPathRegKey.LastIndexOf("\\") + 1);
                    string DefaultValueFolderPathRegKey = sPathRegKey.Substring(sPathRegKey.IndexOf("\\") + 1);
                    // The length is the total minus the value name, minus the hive, minus the two
                    // separating backslashes. With the example above that is 33 - 10 - 4 - 2 = 17,
                    // which gives "SOFTWARE\Vendor\App".
                    string RegKeyPath = sPathRegKey.Substring(sPathRegKey.IndexOf("\\") + 1, sPathRegKey.Length - RegKeyName.Length - RegHkey.Length - 2);

                    switch (RegHkey.ToUpper()) //based on which branch we're taking, we set the hkey to its proper value
                    {
                        case "HKEY_LOCAL_MACHINE":
                            rootKey = Registry.LocalMachine;
                            break;
                        case "HKLM":
                            rootKey = Registry.LocalMachine;
                            break;
                        case "HKEY_USERS":
                            rootKey = Registry.Users;
                            break;
                        case "HKU":
                            rootKey = Registry.Users;
                            break;
                        case "HKEY_CURRENT_CONFIG":
                            rootKey = Registry.CurrentConfig;
                            break;
                        case "HKCC":
                            rootKey = Registry.CurrentConfig;
                            break;
                        case "HKEY_CURRENT_USER":
                            rootKey = Registry.CurrentUser;
                            break;
                        case "HKCU":
                            rootKey = Registry.CurrentUser;
                            break;
                        case "HKEY_CLASSES_ROOT":
                            rootKey = Registry.ClassesRoot;
                            break;
                        case "HKCR":
                            rootKey = Registry.ClassesRoot;
                            break;
                    }
                 
                    // An unrecognized hive leaves rootKey null, so no lookup happens and the
                    // method returns null.
                    if (rootKey != null)
                    {
                        subkey = rootKey.OpenSubKey(RegKeyPath);
                    }

                    if (subkey != null)
                    {

                        if (subkey.GetValue(RegKeyName) != null)
                        {
                            RegValue = subkey.GetValue(RegKeyName).ToString();
                        }
                        else if (rootKey.OpenSubKey(DefaultValueFolderPathRegKey) != null)
                        {
                            RegValue = rootKey.OpenSubKey(DefaultValueFolderPathRegKey).GetValue(string.Empty).ToString();                                                      
                        }
                    
                        // Quotes are removed first so that a quoted path such as
                        // "\"C:\App\app.exe\"" can still be cut at the suffix.
                        RegValue = RegValue.Replace("\"", String.Empty);

                        if (!String.IsNullOrEmpty(RegValue))
                        {
                            //if the user always includes the suffix, we don't need the Substring, but in the case he doesn't
                            //we need the extra Substr step
                            int suffixIndex = RegValue.IndexOf(sPathSuffix, StringComparison.OrdinalIgnoreCase);
                            installpath = suffixIndex >= 0 ? RegValue.Substring(0, suffixIndex) : RegValue;
                        }
                    }
                }
                catch (Exception)
                {
                    //ignore any exceptions related to not being able to open the subkey
                }
            }

            return installpath;
        }

        /// <summary>
        /// tests that this endpoint meets the patch requirements (main customization) then using this object it evaluates whether this endpoint can be patched or not
        /// </summary>
        /// <param name="mainCustomizationPatchCheck">the com.bigfix.model.applicationAppCustomizationPatchCheck which contains the checks to be performed</param>
        /// <returns></returns>
        protected bool MeetsPatchRequirements(applicationAppCustomizationPatchCheck mainCustomizationPatchCheck)
        {
            // A null check or an unrecognized check type counts as met.
            bool result = true;

            if (mainCustomizationPatchCheck != null)
            {
                bool isOneCondition;

                switch (mainCustomizationPatchCheck.type.ToUpper())
                {
                    case "AND":
                        // The result after this loop is the result of the child it stopped on, or
                        // of the last child. The loop stops at the first false child when
                        // condition is "AND", and at the first true child otherwise (OR). An empty
                        // child array leaves the result true, while a missing one makes it false.
                        // A null type or condition throws.
                        isOneCondition = mainCustomizationPatchCheck.condition.ToUpper().Equals("AND");

                        if (mainCustomizationPatchCheck.check != null)
                        {
                            foreach (var subCustomizationPatchCheck in mainCustomizationPatchCheck.check)
                            {
                                result = this.MeetsPatchRequirements(subCustomizationPatchCheck);

                                if ((!isOneCondition && result) || (isOneCondition && result == false))
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            result = false;
                        }

                        break;

                    case "OSPLATFORM":
                        result = SystemFunctions.CheckOS(mainCustomizationPatchCheck.name, mainCustomizationPatchCheck.arch,
                                                         mainCustomizationPatchCheck.servicepack);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// populates the BaseSoftware object with all the data that we retrieved from the XML files
        /// </summary>
        /// <param name="patchToApply">the patch to populate</param>
        /// <param name="patch">the com.bigfix.model.applicationAppCustomizationPatch which contains the patch in question</param>
        /// <param name="application">the com.bigfix.model.applicationApp object that holds the application of which this software patch correponds to</param>
        protected void BuildPatchObj(ref BaseSoftware patchToApply, applicationAppCustomizationPatch patch, applicationApp application)
        {
            // The ID is overwritten with the patch id, so Equals and GetHashCode then identify the
            // object by patch, not by application.
            patchToApply.Name = application.displayname;
            patchToApply.ID = new Guid(patch.id);

            if (patch.checksums != null)
            {
                patchToApply.CheckSumList = new CheckSumCollection();

                CheckSum checkSum = null;
                foreach (var md5 in patch.checksums)
                {
                    checkSum = new CheckSum();

                    // Empty checksum values are skipped. A checksums element with only empty
                    // values leaves CheckSumList non-null but empty.
                    if (md5.Value != null && !String.IsNullOrEmpty(md5.Value))
                    {
                        checkSum.CheckSumValue = md5.Value;

                        patchToApply.CheckSumList.Add(checkSum);
                    }

                }
            }

            if (patch.installparameters != null)
            {
                patchToApply.InstallParameters = patch.installparameters.Value;

                // Int32.Parse throws on a missing or non-numeric exit code, aborting the rest of
                // the population.
                patchToApply.InstallSuccessExitCode = Int32.Parse(patch.installparameters.exitcode);
            }

            if (patch.installparams != null)
            {
                patchToApply.InstallParameterList = new InstallParameterCollection();

                InstallParameter installmanager = null;
                foreach (var param in patch.installparams)
                {

                    installmanager = new InstallParameter();
                    installmanager.CommandArgument = param.Value;
                    if (param.cmd != null)
                    {
                        // A cmd that names no CommandType member throws here rather than falling
                        // back to UNKNOWN.
                        installmanager.CommandType = (CommandType)Enum.Parse(typeof(CommandType), param.cmd.ToUpper());
                    }
                    else
                    {
                        installmanager.CommandType = CommandType.UNKNOWN;
                    }
                    installmanager.Priority = Convert.ToInt32(param.priority);
                    patchToApply.InstallParameterList.Add(installmanager);
                }
            }

            // Only the text "true" in any case sets these flags. A null attribute throws.
            patchToApply.RequiresFlagging = patch.requireflagging.ToLower().Equals("true");

                patchToApply.RequiresMD5Check = patch.requiremd5check.ToLower().Equals("true");
            
            
            
            patchToApply.MD5 = patch.md5;
            patchToApply.Uninstall = patch.uninstall;
            patchToApply.DownloadUrl = patch.url;
            patchToApply.Version = patch.version;
            patchToApply.Installation_AutoStart = patch.auto;

            // The value is read back from Installation_AutoStart, so a null auto attribute throws
            // here.
            patchToApply.CanAutoPatch = patchToApply.Installation_AutoStart.ToLower().Equals("true");

            
        }


        /// <summary>
        /// to deduce whether there is a mutex or a process name that will signify the patch is in progress, and therefore prevent clients from  pursuing the patching down an avenue that will allow two agents to attempt the patch at the same time
        /// </summary>
        /// <param name="check">the com.bigfix.model.applicationAppConflictsUpdaterCheck object  which contains the conflict object definitions</param>
        /// <param name="checker">the ConflictChecker object that contains any blocker of updater patches</param>
        /// <returns></returns>
        private bool BuildConflictWorker(applicationAppUpdaterCheck check, ref ConflictChecker checker)
        {
            bool result = false;

            if (check != null)
            {
                // The children of an AND node are processed before the node itself. Because
                // FriendlyName keeps the first non-empty value, a child's friendly name takes
                // precedence over the AND node's.
                if (check.type.ToUpper().Equals("AND") && check.check != null)
                {
                    foreach (var item in check.check)
                    {
                        result = this.BuildConflictWorker(item, ref checker);
                    }
                }

                checker.FriendlyName = checker.FriendlyName == null || checker.FriendlyName.Equals(String.Empty) ? check.friendlyName : checker.FriendlyName;

                switch (check.type.ToUpper())
                {
                    case "PROCESS":
                        // The process name is stored together with its friendly name. Nested
                        // checks under a PROCESS or FILE node are added to the same checker.
                        checker.processNames.Add(check.name, check.friendlyName);

                        if (check.check != null)
                        {
                            foreach (var item in check.check)
                            {
                                result = this.BuildConflictWorker(item, ref checker);
                            }
                        }
                        break;
                    case "MUTEX":
                        // Mutex and directory are single values, so only the last one met in the
                        // tree is kept.
                        checker.mutexName = check.name;
                        break;
                    case "DIRECTORY":
                        checker.dirName = check.name;
                        break;
                    case "FILE":
                        checker.fileNames.Add(check.name);

                        if (check.check != null)
                        {
                            foreach (var item in check.check)
                            {
                                result = this.BuildConflictWorker(item, ref checker);
                            }
                        }
                        break;
                }
            }

            // The return value is the result of the last recursive call, or false for a node with
            // no children; it does not show whether anything was added.
            return result;
        }

        #endregion

        

        #region Override

        public override bool Equals(object obj)
        {
            // Two instances are equal whenever their IDs match, even if they are different
            // subclasses. GetHashCode uses the same ID, which keeps hashed collections consistent.
            if (obj == null || !(obj is BaseSoftware))
                return false;
            else
                return Object.ReferenceEquals(this, obj) || ((BaseSoftware)obj).ID == this.ID;
        }

        public override int GetHashCode()
        {
            return this.ID.GetHashCode( );
        }

        #endregion
    }
}
