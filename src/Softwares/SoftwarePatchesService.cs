/*
 * Offers one process-wide instance, reached through Singleton, that forwards each call to a
 * SoftwarePatchesStorage. That storage maps each software to its list of patches under a lock. The
 * private constructor obtains the storage once from SingletonFactory.
 */
using System;
using System.Collections.Generic;

namespace Agent.Core.Softwares
{
    /// <summary>
    /// Service for working with software patches.
    /// Add patches after resolving some software, add conflicting patches after the conflicting resolving conflict response.
    /// </summary>
    public class SoftwarePatchesService
    {
        public static readonly SoftwarePatchesService Singleton = new SoftwarePatchesService();

        private readonly SoftwarePatchesStorage SoftwarePatchesStorageInstance;

	    private SoftwarePatchesService()
        {
            if (SoftwarePatchesStorageInstance == null)
            {
                SoftwarePatchesStorageInstance = new Belrabex.Utilities.SingletonFactory().CreateInstance<SoftwarePatchesStorage>();
            }
        }

        /// <summary>
        /// Counts stored software entries, which are the dictionary keys, not the patches in their
        /// lists.
        /// </summary>
        public int GetGlobalPatchCount()
        {
            return SoftwarePatchesStorageInstance.GetGlobalPatchCount();
        }

        /// <summary>
        /// Returns a copy of the stored list, or an empty list for unknown software.
        /// </summary>
        public List<BaseSoftware> GetPatchesBySoftware(BaseSoftware software)
        {
            return SoftwarePatchesStorageInstance.GetPatchesBySoftware(software);
        }

        /// <summary>
        /// Replaces any stored list with the given list object itself.
        /// </summary>
        public void AddSoftwarePatches(BaseSoftware software, List<BaseSoftware> patches)
        {
            SoftwarePatchesStorageInstance.AddSoftwarePatches(software, patches);
        }

        public void AddSoftwarePatch(BaseSoftware software, BaseSoftware patch)
        {
            SoftwarePatchesStorageInstance.AddSoftwarePatch(software, patch);
        }

        public BaseSoftware GetSoftwareByID(Guid id)
        {
            return SoftwarePatchesStorageInstance.GetSoftwareByID(id);
        }

        /// <summary>
        /// Stored names are lowercased but the argument is not, so only a lowercase argument can
        /// match a non-null name; a null argument matches software with a null name.
        /// </summary>
        public List<BaseSoftware> GetSoftwaresByName(string name)
        {
            return SoftwarePatchesStorageInstance.GetSoftwaresByName(name);
        }

        public void ClearStorage()
        {
            SoftwarePatchesStorageInstance.Clear();
        }
    }
}
