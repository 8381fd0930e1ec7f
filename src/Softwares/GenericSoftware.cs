/*
 * Decides whether a catalog application is present by evaluating its identification checks, and
 * turns its catalog patches into patch objects. The constructor initializes from the catalog
 * entry, resolves the install folder, then walks the identification check tree to set IsInstalled
 * and Location. BuildAvailablePatchList creates a new blank GenericSoftware for each patch whose
 * checks pass, fills it through BuildPatchObj and registers it with the shared
 * SoftwarePatchesService singleton under this object. MeetsIdentificationRequirements evaluates
 * checks recursively, combining MULTIPLE groups by AND or OR with early exit, and
 * IdentificationToString renders single checks for debug-flag logging.
 */
using System.Linq;

namespace Agent.Core.Softwares
{
   using System;
   using System.Management;
   using System.Runtime.Serialization;
   using Agent.Core.XMLCatalogs;
   using Common;
   using log4net;
   using Belrabex.Utilities;
   using Belrabex.Utilities.Configuration.DebugFlags;

   [DataContract]
   public class GenericSoftware : BaseSoftware
   {
      #region Constants and Fields

      /// <summary>
      ///   Logger for the class (and all derived classes).
      /// </summary>
      private static readonly ILog logger = LogManager.GetLogger("Agent.Core:Agent.Core.Software.GenericSoftware");

      #endregion

      #region Constructors and Destructors

      /// <summary>
      /// Leaves every field unset; BuildAvailablePatchList creates patch objects this way and
      /// relies on BuildPatchObj to fill them.
      /// </summary>
      public GenericSoftware()
      {
      }

      public GenericSoftware(applicationApp application)
      {
         Initialize(application);

         // The install folder is resolved before the checks run because BINARY checks receive it
         // as their base path.
         installationFolderPath = GetApplicationInstallFolderPath(application);

         string location;
         // location ends up empty unless an INFECTION or MUTEX check reports one.
         IsInstalled = MeetsIdentificationRequirements(application.identification.check,
                                                       installationFolderPath,
                                                       application,
                                                       out location);
         Location = location;
      }

      #endregion

      #region Public Methods

      public override bool BuildAvailablePatchList(applicationApp application, XMLCatalog applicationList)
      {
         // Nothing reassigns this flag, so the method returns false however many patches it
         // registers.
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
                        // Each passing patch gets its own fresh object, so an object already
                        // handed to AddSoftwarePatch is never refilled for the next patch.
                        solutions = null;
                        if (solutions == null)
                        {
                           solutions = new GenericSoftware();
                        }
                        // Build the object with the information contained in the catalogs
                        BuildPatchObj(ref solutions, patch, application);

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

         // nothing to do here for generic
         returnCode = true;
         return returnCode;
      }

      #endregion

      #region Methods

      /// <summary>
      /// This method returns a string representation of the check for consumption
      /// by the debug flag object.  Given the arbitrary nature of the check, i.e.
      /// an optional subset of checks from the XML file, there is currently no
      /// facility to output a tree structure with nodes containing information.
      /// </summary>
      /// <param name="check">The check.</param>
      /// <returns></returns>
      public static string IdentificationToString(applicationAppIdentificationCheck check)
      {
         // The prefix keeps the type's original casing while the switch compares it upper-cased;
         // an OS check typed "os" with name "Windows", arch "x64", servicepack "1" yields "os:
         // Windows | x64 | 1" plus a newline.
         string identificationCheck = check.type + ": ";
         switch (check.type.ToUpper())
         {
            case "OS":
               identificationCheck += check.name + " | " + check.arch + " | " + check.servicepack;
               break;
            case "RAM":
               identificationCheck += check.value;
               break;
            case "CPU":
               identificationCheck += check.value;
               break;
            case "MSI":
               identificationCheck += check.value;
               break;
            case "DISKSPACE":
               identificationCheck += check.path + " | " + check.value;
               break;
            case "REGISTRY":
               identificationCheck += check.path + " | " + check.value;
               break;
            case "BINARY":
               identificationCheck += check.value;
               break;
            case "DIRECTORY":
               identificationCheck += check.path;
               break;
            case "MUTEX":
               identificationCheck += check.name;
               break;
            // Types with no case here, including INFECTION and MULTIPLE, which
            // MeetsIdentificationRequirements does evaluate, print "<unknown type>".
            default:
               identificationCheck += "<unknown type>";
               break;
         }

         return identificationCheck + "\n";
      }

      /// <summary>
      /// This method checks the application's identification matching requirements.
      /// </summary>
      /// 
      /// <param name="path"></param>
      /// 
      /// <returns>true if the identification requirements are met</returns>
      private bool MeetsIdentificationRequirements(applicationAppIdentificationCheck mainCustomizationPatchCheck, string path, applicationApp m_application, out string location)
      {
         bool returnCode = false;
         // The out parameter starts empty so every path assigns it; only the INFECTION and MUTEX
         // cases replace it.
         location = String.Empty;

         // A missing check counts as not met.
         if (mainCustomizationPatchCheck != null)
         {
            string appStr = m_application.displayname + " " + 
                            m_application.displayversion;

            // Type matching ignores case, and there is no default case, so a type not listed here
            // leaves the result false.
            switch (mainCustomizationPatchCheck.type.ToUpper())
            {
               case "OS":
                  returnCode = SystemFunctions.CheckOS(mainCustomizationPatchCheck.name,
                                                            mainCustomizationPatchCheck.arch,
                                                            mainCustomizationPatchCheck.servicepack);
                  break;
               case "CPU":

                  returnCode = SystemFunctions.CheckCPU(mainCustomizationPatchCheck.value);
                  break;
               case "RAM":

                  returnCode = SystemFunctions.CheckRAM(mainCustomizationPatchCheck.value);
                  break;
               case "DISKSPACE":

                  returnCode = SystemFunctions.CheckDiskSpace(mainCustomizationPatchCheck.value);
                  break;
               case "REGISTRY":
                  returnCode = RegistryFunctions.CheckRegistry(mainCustomizationPatchCheck.path,
                                                                    mainCustomizationPatchCheck.value);
                  break;
               case "BINARY":
                  // The install folder found by the constructor is passed as the third argument.
                  returnCode = IO.BinaryExists(mainCustomizationPatchCheck.path,
                                                    mainCustomizationPatchCheck.value, path);
                  break;

               case "DIRECTORY":
                  returnCode = IO.DirectoryExists(mainCustomizationPatchCheck.value);
                  break;
               case "INFECTION":
                  returnCode = IO.CheckInfection(mainCustomizationPatchCheck.path, out location);
                  break;
               case "MUTEX":
                  returnCode = SystemFunctions.CheckMutex(mainCustomizationPatchCheck.name, out location);
                  break;
               case "MULTIPLE":
                  // Only "AND" in any casing selects AND; any other condition text falls through
                  // to OR semantics.
                  bool condition =
                     mainCustomizationPatchCheck.condition.ToUpper().Equals("AND");
                  DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation,
                     () => logger.DebugFormat("{0}: identification has {1} checks, combined with a '{2}' condition",
                     appStr,
                     mainCustomizationPatchCheck.check == null ? 0 : mainCustomizationPatchCheck.check.Length,
                     mainCustomizationPatchCheck.condition));

                  // If the loop runs to the end without breaking, the result is that of the last
                  // sub-check; for AND with results true, true it is true, and for OR with false,
                  // false it is false.
                  if (mainCustomizationPatchCheck.check != null)
                  {
                     foreach (applicationAppIdentificationCheck subIdCheck in mainCustomizationPatchCheck.check)
                     {
                        // Each recursive call resets location, so the final location is the one
                        // from the last sub-check evaluated, which for OR is the clause that
                        // matched.
                        returnCode = MeetsIdentificationRequirements(subIdCheck,
                           path, m_application, out location);

                        // OR stops at the first true clause and AND at the first false one; AND
                        // over true, false, true stops at the second clause and returns false
                        // without evaluating the third.
                        bool done = false;
                        // combining checks: OR
                        if (!condition && returnCode)
                        {
                           done = true;
                        }
                        // combining checks: AND
                        if (condition && !returnCode)
                        {
                           done = true;
                        }

                        if (done) 
                        {
                           if (returnCode)
                           {
                              DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation,
                                 () => logger.DebugFormat("{0}: combination clause {1} did match ({2})",
                                 appStr,
                                 subIdCheck.type,
                                 GenericSoftware.IdentificationToString(subIdCheck)));
                           }
                           else
                           {
                              DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation,
                                 () => logger.DebugFormat("{0}: combination clause {1} did NOT match ({2})",
                                 appStr,
                                 subIdCheck.type,
                                 GenericSoftware.IdentificationToString(subIdCheck)));
                           }
                           break;
                        }

                        // Copies of the loop variable and the current result are fixed here for
                        // the logging delegate, since returnCode keeps changing on later
                        // iterations.
                        applicationAppIdentificationCheck check = subIdCheck;
                        bool code = returnCode;
                        DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation,
                           () => logger.DebugFormat("{0}: combination clause {1} returned {3} on ({2})",
                           new object[] {appStr,
                           check.type,
                           GenericSoftware.IdentificationToString(check),
                           code}));
                     }
                  }
                  else
                  {
                     // A null sub-check list fails explicitly; an empty array skips the loop and
                     // keeps the initial false.
                     returnCode = false;
                     DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation,
                        () => logger.DebugFormat("{0}: no subclauses in the main 'multiple' clause",
                        appStr));
                  }

                  break;
            }
         }

         return returnCode;
      }

      #endregion
   }
}
