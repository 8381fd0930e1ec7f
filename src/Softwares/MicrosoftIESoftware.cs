/*
 * Decides whether the installed Internet Explorer matches the catalog application and, if so,
 * whether the application's KB updates are present. The constructor runs the check once: it
 * compares the major version read from the registry with the application's major version. On a
 * match it sets Type, Version and Add, records each found KB in InstalledKBs, and sets Status to
 * PATCHED or VULNERABLE. Any exception, such as a missing registry key or value, is logged and
 * leaves IsInstalled false.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Agent.Core.XMLCatalogs;
using log4net;
using System.Runtime.Serialization;
using Microsoft.Win32;
using Belrabex.Utilities;

namespace Agent.Core.Softwares
{
    /// <summary>
    /// Microsoft IE Software 
    /// </summary>
    [DataContract]
    public class MicrosoftIESoftware : BaseMicrosoftSoftware
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	    [MethodImpl(MethodImplOptions.NoInlining)]
	    public MicrosoftIESoftware(applicationApp application)
            : base(application)
        {
            // Besides the returned flag, the install check below writes Type, Version, Add, Status
            // and InstalledKBs on this object.
            Initialize(application);
            installationFolderPath = GetApplicationInstallFolderPath(application);
            IsInstalled = isMicrosoftIEInstalled(application);
        }

	    [MethodImpl(MethodImplOptions.NoInlining)]
	    private bool isMicrosoftIEInstalled(applicationApp application)
        {
            bool result = false;
            try
            {
                string currentVersion;
                // If the key or the Version value is absent, the null dereference throws and the
                // outer catch returns false.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                    currentVersion = regKey.GetValue("Version").ToString();
                bool isExist = false;
                bool isVersionSame = false;
                string version = application.version;
                string tempKB = null;
                bool needCheck = false;

                // Keeps only the major part of the catalog version, e.g. "8.0" becomes "8"; a
                // value with no dot is used whole.
                if (version.IndexOf('.') != -1)
                {
                    version = version.Substring(0, version.IndexOf('.'));
                }

                try
                {
                    // isExist is assigned before the Substring below, which throws if
                    // currentVersion has no dot, so isExist keeps its value while isVersionSame
                    // stays false. For example, "11.0.9600" gives isExist true and major "11".
                    isExist = currentVersion.Substring(0, 1).CompareTo("1") == 0;
                    isVersionSame = currentVersion.Substring(0, currentVersion.IndexOf('.')).CompareTo(version) == 0;
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.ToString());
                }

                // True only for those two OS names, compared lowercase, with a registry version
                // starting with "7"; in that case the registry KB list is discarded below, so only
                // the Updates key lookup decides.
                bool doCheck = ((SystemFunctions.GetOSName().ToLower().CompareTo("windows xp") == 0 || SystemFunctions.GetOSName().ToLower().CompareTo("windows server 2003") == 0) && currentVersion.Substring(0, 1).CompareTo("7") == 0);

                if (isVersionSame)
                {
                    Type = SoftwareType.MICROSOFTIE;
                    Version = currentVersion;
                    Add = isExist;

                    if (!needCheck)
                    {
                        ArrayList installedKBsFromRegistry = GetInstalledKBListFromRegistry(RegistryName, SubKeyName1, SubKeyName2, isExist);
                        ArrayList KBsToSearch = GetInstalledKBListFromApplicationObj(application);

                        if (doCheck)
                        {
                            installedKBsFromRegistry = null;
                        }

                        if (installedKBsFromRegistry != null)
                        {
                            // Each registry KB that is also in the catalog list is removed from
                            // that list and recorded as display name, a space, then the KB; a
                            // display name of "App" with "KB100" gives "App KB100".
                            for (int i = 0; i < installedKBsFromRegistry.Count; i++)
                            {
                                tempKB = installedKBsFromRegistry[i].ToString();
                                if (KBsToSearch.Contains(tempKB))
                                {
                                    KBsToSearch.Remove(tempKB);
                                    InstalledKBs.Add(application.displayname + " " + tempKB);
                                }
                            }
                        }

                        // check from system .. if found remove from the KBList

                        string[] kbListArr = (string[])KBsToSearch.ToArray(typeof(string));
                        // Iterates over an array copy so that removing from KBsToSearch inside the
                        // loop is allowed.
                        for (int i = 0; i < kbListArr.Length; i++)
                        {
                            if (RegistryFunctions.CheckRegistryForMSPatch("SOFTWARE\\Microsoft\\Updates", application.displayname + " " + kbListArr[i]))
                            {
                                KBsToSearch.Remove(kbListArr[i]);
                                InstalledKBs.Add(application.displayname + " " + kbListArr[i]);
                            }
                        }

                        // PATCHED only when the two lookups together matched every catalog KB; an
                        // empty catalog list also gives PATCHED.
                        if (KBsToSearch.Count == 0)
                        {
                            Status = SoftwareStatus.PATCHED;
                        }
                        else
                        {
                            Status = SoftwareStatus.VULNERABLE;
                        }

                        // True means only that the major versions matched; Status carries the
                        // patch state.
                        result = true;
                    }
                    else
                    {
                        Status = SoftwareStatus.VULNERABLE;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error in IE" + ex);

            }

            return result;
        }
    }
}
