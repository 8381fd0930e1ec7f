/*
 * Decides whether the installed Windows Media Player matches the catalog application and, on a
 * match, whether the application's KB updates are present. The constructor runs the check once: it
 * reads the file version of wmplayer.exe under the Program Files folder and compares its major
 * part with the catalog version. On a match it sets Type and Version, records found KBs in
 * InstalledKBs and sets Status. Any exception, including a missing executable, is logged and
 * leaves IsInstalled false.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Agent.Core.XMLCatalogs;
using log4net;
using System.Runtime.Serialization;
using System.Diagnostics;
using Belrabex.Utilities;

namespace Agent.Core.Softwares
{
    /// <summary>
    /// Microsoft WMP Software
    /// </summary>
    [DataContract]
    public class MicrosoftWMPSoftware : BaseMicrosoftSoftware
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	    [MethodImpl(MethodImplOptions.NoInlining)]
	    public MicrosoftWMPSoftware(applicationApp application)
            : base(application)
        {
            Initialize(application);
            installationFolderPath = GetApplicationInstallFolderPath(application);
            IsInstalled = isMicrosoftWMPInstalled(application);
        }

	    [MethodImpl(MethodImplOptions.NoInlining)]
	    private bool isMicrosoftWMPInstalled(applicationApp application)
        {
            bool result = false;
            try
            {
                //read version from the media player executable
                string wmpVersionFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Windows Media Player\\wmplayer.exe";
                // GetVersionInfo throws when the executable is absent, and a file without version
                // info gives a null FileVersion that fails at the Substring below; both cases end
                // in the outer catch.
                string wmpVersion = FileVersionInfo.GetVersionInfo(wmpVersionFilePath).FileVersion;

                bool needCheck = false;
                string tempKB = null;

                string currentVersion = application.version;
                // Any suffix from the first underscore on is dropped, e.g. "12_1" becomes "12"; a
                // value with no underscore is compared whole.
                if (currentVersion.IndexOf("_") != -1)
                {
                    currentVersion = currentVersion.Substring(0, currentVersion.IndexOf("_"));
                }

                // Only the text before the first dot of the file version is compared:
                // "12.0.7601.17514" gives "12", which matches "12" but not "12.0".
                bool isVersionSame = wmpVersion.Substring(0, wmpVersion.IndexOf(".")).CompareTo(currentVersion) == 0;

                if (isVersionSame)
                {
                    Type = SoftwareType.MICROSOFTWMP;

                    // The full file version overwrites application.version before application goes to
                    // the KB lookup, so the caller's application object is changed too.
                    application.version = Version = wmpVersion;

                    if (!needCheck)
                    {
                        // Passes Add as it already stands; this class never assigns it.
                        ArrayList installedKBsFromRegistry = GetInstalledKBListFromRegistry(RegistryName, SubKeyName1, SubKeyName2, Add);
                        ArrayList KBsToSearch = GetInstalledKBListFromApplicationObj(application);

                        if (installedKBsFromRegistry != null)
                        {
                            // Registry KBs that appear in the catalog list are removed from that
                            // list and recorded as "<displayname> <KB>".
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
                        // Loops over an array copy so KBsToSearch can shrink inside the loop; each
                        // remaining KB is checked under SOFTWARE\Microsoft\Updates.
                        for (int i = 0; i < kbListArr.Length; i++)
                        {
                            if (RegistryFunctions.CheckRegistryForMSPatch(@"SOFTWARE\Microsoft\Updates", application.displayname + " " + kbListArr[i]))
                            {
                                KBsToSearch.Remove(kbListArr[i]);
                                InstalledKBs.Add(application.displayname + " " + kbListArr[i]);
                            }
                        }

                        // PATCHED only when the two lookups together account for every catalog KB.
                        if (KBsToSearch.Count == 0)
                        {
                            Status = SoftwareStatus.PATCHED;
                        }
                        else
                        {
                            Status = SoftwareStatus.VULNERABLE;
                        }

                        // True means the major versions matched; Status records whether any KBs
                        // are missing.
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
                Logger.Debug("Error in WMP" + ex);
            }

            return result;
        }
    }
}
