namespace Agent.Core.Softwares
{
   using System;
   using System.Collections;
   using System.Runtime.Serialization;
   using System.Text.RegularExpressions;
   using Agent.Core.XMLCatalogs;
   using Common;
   using log4net;
   using Microsoft.Win32;

   /// <summary>
   /// Microsoft variant of BaseSoftware. The four registry settings below are data members, so they
   /// travel with the serialized object.
   /// </summary>
   [DataContract]
   public class BaseMicrosoftSoftware : BaseSoftware
   {
      #region Constants and Fields

      /// <summary>
      ///   Logger for the class (and all derived classes).
      /// </summary>
      private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

      private string registryName;

      private string subKeyName1;

      private string subKeyName2;

      private bool add;

      #endregion

      #region Properties

      [DataMember]
      protected string RegistryName
      {
         get { return registryName; }
         set { registryName = value; }
      }

      [DataMember]
      protected string SubKeyName1
      {
         get { return subKeyName1; }
         set { subKeyName1 = value; }
      }

      [DataMember]
      protected string SubKeyName2
      {
         get { return subKeyName2; }
         set { subKeyName2 = value; }
      }

      [DataMember]
      protected bool Add
      {
         get { return add; }
         set { add = value; }
      }

      #endregion

      #region Constructors and Destructors

      /// <summary>
      /// With these defaults the installed-KB scan starts at HKLM\SOFTWARE\Microsoft\Windows, and
      /// Add true skips the NetFramework subkey test in GetInstalledKBListFromRegistry.
      /// </summary>
      public BaseMicrosoftSoftware(applicationApp application)
      {
         RegistryName = @"SOFTWARE\Microsoft\Windows";
         SubKeyName1 = "CurrentVersion";
         SubKeyName2 = "Component Based Servicing\\Packages";
         Add = true;
         InstalledKBs = new ArrayList();
      }

      #endregion

      #region Public methods

      public override bool BuildAvailablePatchList(applicationApp application, XMLCatalog applicationList)
      {
         GetInstalledKBListFromRegistry(RegistryName, SubKeyName1, SubKeyName2, Add);
         bool returnCode = false;

         if (application.solution != null)
         {
            BaseSoftware solutions = null;
            //customization is appApp custom solutions
            foreach (applicationAppCustomization solution in application.solution)
            {
               if (solution.patch != null)
               {
                  foreach (applicationAppCustomizationPatch patch in solution.patch)
                  {
                     if (MeetsPatchRequirements(patch.check))
                     {
                        // Reset for every matching patch, so each patch gets its own object and no
                        // field set for an earlier patch carries over.
                        solutions = null;
                        if (solutions == null)
                        {
                           solutions = new BaseMicrosoftSoftware(application);
                        }
                        // Build the object with the information contained in the catalogs
                        BuildPatchObj(ref solutions, patch, application);
                        // Assigned after BuildPatchObj, so the application's display name is the
                        // value kept for this patch.
                        solutions.KBIdentifier = application.displayname;

                        // Add this patch to the software installed list
                        SoftwarePatchesService.Singleton.AddSoftwarePatch(this, solutions);
                     }
                  }
               }
            }
         }
         return returnCode;
      }

      public override bool BuildInstalledPatchList()
      {
         bool returnCode = false;
         // empty function for base class
         return returnCode;
      }

      #endregion

      #region Methods

      /// <summary>
      /// Utility function to iterate the array list for a matcher
      /// </summary>
      /// <param name="matches">array of matches in value</param>
      /// <param name="value">value of identification check to match</param>
      /// <returns>true if string is found in matches array</returns>

      private bool CheckMatches(ArrayList matches, string value)
      {
         // A null list gives false. Both sides are lowered before comparing, so "kb123456" matches
         // "KB123456". Every element must be a Match.
         bool returnCode = false;

         if (matches != null)
         {
            foreach (Match match in matches)
            {
               if (match.Value.ToLower().Equals(value.ToLower()))
               {
                  returnCode = true;
                  break;
               }
            }
         }
         return returnCode;
      }

      /// <summary>
      /// This method checks the application's identification matching requirements.
      /// This specific implementation is relevant to Microsoft softwares .
      /// Checks the OS name, type and service pack
      /// <param name="identificationCheckList">identification check element from XMLCatalog</param>
      /// <param name="matches">list describing software matching the requirements</param>
      /// <returns>the list of matches, extended with the values of the checks whose OS requirements are met</returns>
      /// </summary>
      private ArrayList BuildAppMatchList(applicationAppIdentificationCheck identificationCheckList, ArrayList matches)
      {
         // Walks the tree depth first. A check's nested values are added before its own, and the
         // same list instance is filled and returned.
         if (identificationCheckList.check != null)
         {
            foreach (applicationAppIdentificationCheck check in identificationCheckList.check)
            {
               // An exception in one check is swallowed. Values already added by its nested checks
               // stay, and the loop goes on with the next check.
               try
               {
                  BuildAppMatchList(check, matches);
                  // Only checks whose OS name, architecture and service pack match this computer
                  // add their value.
                  if (Belrabex.Utilities.SystemFunctions.CheckOS(check.name, check.arch, check.servicepack))
                  {
                     matches.Add(check.value);
                  }
               }
               catch (Exception)
               {
               }
            }
         }

         return matches;
      }

      /// <summary>
      /// This method will get the list of installed Microsoft KBs by querying
      /// the registry.
      /// </summary>
      /// <param name="registryName"></param>
      /// <returns>returns a list of KB that have been installed.  The list can be empty
      /// if no KB are installed. If an error occurs it will return null.</returns>
      protected ArrayList GetInstalledKBListFromRegistry(string registryName, string subKeyName1, string subKeyName2, bool add)
      {
         ArrayList kbList = null;

         try
         {
            kbList = new ArrayList();

            // A missing base key is not an error. The method then returns an empty list, not null.
            RegistryKey registryPath = Registry.LocalMachine.OpenSubKey(registryName);
            if (registryPath != null)
            {
               string[] subKeyNames = registryPath.GetSubKeyNames();

               foreach (string subKeyName in subKeyNames)
               {
                  // This is a prefix comparison, so longer names that begin with the given text
                  // are also walked.
                  if (subKeyName.StartsWith(subKeyName1))
                  {
                     string[] subKeyNames2 = registryPath.OpenSubKey(subKeyName).GetSubKeyNames();

                     foreach (string packageKeyName in subKeyNames2)
                     {
                        if (packageKeyName.StartsWith(subKeyName2))
                        {
                           // With add false, a package key is taken only if it has one of the four
                           // NetFramework subkeys; each package key is tested on its own.
                           bool take = add;
                           if (!add)
                           {
                              bool hasNetFramework20 = registryPath.OpenSubKey(subKeyName).OpenSubKey(packageKeyName).OpenSubKey("NetFramework20") != null;
                              bool hasNetFramework30 = registryPath.OpenSubKey(subKeyName).OpenSubKey(packageKeyName).OpenSubKey("NetFramework30") != null;
                              bool hasNetFramework35 = registryPath.OpenSubKey(subKeyName).OpenSubKey(packageKeyName).OpenSubKey("NetFramework35") != null;
                              bool hasNetFramework30Sp1 = registryPath.OpenSubKey(subKeyName).OpenSubKey(packageKeyName).OpenSubKey("NetFramework30SP1") != null;
                              take = hasNetFramework20 || hasNetFramework30 || hasNetFramework35 || hasNetFramework30Sp1;
                           }

                           if (take)
                           {
                              string[] kbSubKeys = registryPath.OpenSubKey(subKeyName).OpenSubKey(packageKeyName).GetSubKeyNames();

                              foreach (string kbSubKey in kbSubKeys)
                              {
                                 if (kbSubKey.StartsWith("Package_for_"))
                                 {
                                    // Keeps the first "KB" followed by six or seven digits. For
                                    // example, "Package_for_KB1234567~..." yields "KB1234567". The
                                    // list holds the Group, not a string.
                                    Regex r = new Regex(@"KB\d{6,7}", RegexOptions.CultureInvariant);
                                    Match m = r.Match(kbSubKey);
                                    if (m.Success)
                                       kbList.Add(m.Groups[0]);
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            // Any failure discards the partial list and returns null. That includes a subkey that
            // is gone between listing and opening.
            logger.Debug("Exception occurred trying to obtain list of installed KBs" + ex);
            kbList = null;
         }

         return kbList;
      }

      /// <summary>
      /// This method builds the list of matches from the identification checks
      /// of the application object.
      /// </summary>
      /// <returns>returns the list of matching check values.  The list can be empty
      /// if the application has no identification checks.</returns>
      protected ArrayList GetInstalledKBListFromApplicationObj(applicationApp application)
      {
         ArrayList appsFound = new ArrayList();
         applicationAppIdentification CheckList = application.identification;
         if (CheckList != null && CheckList.check != null)
         {
            // The root check itself is never tested. Only the checks nested under it contribute
            // values.
            appsFound = BuildAppMatchList(CheckList.check, appsFound);
         }

         return appsFound;
      }

      #endregion
   }
}
