/*
 * Decides whether the catalog MDAC application matches this machine and, on a match, whether the
 * application's KB updates are present. The constructor runs the check once: it compares the first
 * digit of the Build value under the Internet Explorer registry key with the first digit of the
 * application's display version. On a match it sets Type, records found KBs in InstalledKBs and
 * sets Status. Unlike the IE check, it leaves Version alone and passes the existing Add value to
 * the registry KB lookup. Any exception is logged and leaves IsInstalled false.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Agent.Core.XMLCatalogs;
using log4net;
using System.Runtime.Serialization;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Belrabex.Utilities;

namespace Agent.Core.Softwares
{
    /// <summary>
    /// MDAC Software
    /// </summary>
    [DataContract]
    public class MicrosoftMDACSoftware : BaseMicrosoftSoftware
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	    [MethodImpl(MethodImplOptions.NoInlining)]
	    public MicrosoftMDACSoftware(applicationApp application)
            : base(application)
        {
            Initialize(application);
            installationFolderPath = GetApplicationInstallFolderPath(application);
            IsInstalled = IsMicrosoftMDACInstalled(application);
        }

	    [MethodImpl(MethodImplOptions.NoInlining)]
	    private bool IsMicrosoftMDACInstalled(applicationApp application)
        {
            bool result = false;
            try
            {
                string regVersion;
                // A missing key or Build value causes a null dereference that the outer catch
                // turns into a false result.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer"))
                    regVersion = regKey.GetValue("Build").ToString();
                // The pattern ^\d keeps only the first character, and only when it is a digit,
                // e.g. "6001" becomes "6"; a value not starting with a digit yields an empty
                // string.
                regVersion = Regex.Match(regVersion, @"^\d", RegexOptions.CultureInvariant).Groups[0].ToString(); //Using regular expression to get the MSDAC version

                // Get Microsoft SQL Server Drivers version (Microsoft Data Access Components) in XML
                string appVersion = application.displayversion;
                // The display version gets the same reduction, so "2.81" and "28.0" both become
                // "2" and count as a match. A null display version throws inside Regex.Match and
                // ends in the outer catch.
                appVersion = Regex.Match(appVersion, @"^\d", RegexOptions.CultureInvariant).Groups[0].ToString(); //Using regular expression to get the MSDAC version

                // Checking for Versions
                bool isVersionMatched = (regVersion == appVersion);

                bool needCheck = false;
                string tempKB = null;

                if (isVersionMatched)
                {
                    Type = SoftwareType.MICROSOFTMDAC;

                    if (!needCheck)
                    {
                        // Add is never assigned in this class, so the value it already holds is
                        // passed on.
                        ArrayList installedKBsFromRegistry = GetInstalledKBListFromRegistry(RegistryName, SubKeyName1, SubKeyName2, Add);
                        ArrayList KBsToSearch = GetInstalledKBListFromApplicationObj(application);

                        if (installedKBsFromRegistry != null)
                        {
                            // Catalog KBs that the registry lookup also lists are removed from the
                            // search list and recorded as "<displayname> <KB>".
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
                        // Loops over an array copy so KBsToSearch can change inside the loop; each
                        // remaining KB is checked under SOFTWARE\Microsoft\Updates.
                        for (int i = 0; i < kbListArr.Length; i++)
                        {
                            if (RegistryFunctions.CheckRegistryForMSPatch(@"SOFTWARE\Microsoft\Updates", application.displayname + " " + kbListArr[i]))
                            {
                                KBsToSearch.Remove(kbListArr[i]);
                                InstalledKBs.Add(application.displayname + " " + kbListArr[i]);
                            }
                        }

                        // Any KB left unmatched after both lookups makes the software VULNERABLE.
                        if (KBsToSearch.Count == 0)
                        {
                            Status = SoftwareStatus.PATCHED;
                        }
                        else
                        {
                            Status = SoftwareStatus.VULNERABLE;
                        }

                        // Returned true whenever the first digits matched, whether patched or not.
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
                Logger.Debug("Error in MDAC" + ex);
            }

            return result;
        }     
    }
}
