using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core.Softwares
{
    /// <summary>
    /// Software patches storage.
    /// Contains table of software and it's patches.
    /// </summary>
    internal class SoftwarePatchesStorage
    {
        /// <summary>
        /// Keys are software objects and values are their patch lists. Key lookup uses
        /// BaseSoftware's Equals and GetHashCode. Every member locks this dictionary before
        /// touching it.
        /// </summary>
        private Dictionary<BaseSoftware, List<BaseSoftware>> StoredSoftwarePatches;

	    public SoftwarePatchesStorage()
        {
            StoredSoftwarePatches = new Dictionary<BaseSoftware, List<BaseSoftware>>();
        }
        /// <summary>
        /// Gets the global patch count from the software storage.
        /// </summary>
        /// <returns>Integer count of patches.</returns>
        public int GetGlobalPatchCount()
        {
            // This is the number of software entries; patches inside the lists are not counted.
            lock (StoredSoftwarePatches)
            {
                return StoredSoftwarePatches.Count;
            }
        }
        /// <summary>
        /// Gets patches list relatively to the software.
        /// </summary>
        /// <param name="software">Software.</param>
        /// <returns>List of software patches or empty list</returns>
        public List<BaseSoftware> GetPatchesBySoftware(BaseSoftware software)
        {
            lock (StoredSoftwarePatches)
            {
                // A copy is returned so callers can change it without holding the lock or altering
                // the stored list.
                return (StoredSoftwarePatches.ContainsKey(software)) ? new List<BaseSoftware>(StoredSoftwarePatches[software]) : new List<BaseSoftware>();
            }
        }
        /// <summary>
        /// Adds software patches to the software storage.
        /// </summary>
        /// <param name="software">Software with patches.</param>
        /// <param name="patchList">Patch list.</param>
        public void AddSoftwarePatches(BaseSoftware software, List<BaseSoftware> patchList)
        {
            lock (StoredSoftwarePatches)
            {
                // Overwrites any existing list rather than merging, and keeps the caller's list
                // object.
                StoredSoftwarePatches[software] = patchList;
            }
        }
        /// <summary>
        /// Adds a new patch relative software screen to the software storage
        /// </summary>
        public void AddSoftwarePatch(BaseSoftware software, BaseSoftware patch)
        {
            lock (StoredSoftwarePatches)
            {
                // The empty list is created even for a null patch, so this call can register
                // software that has no patches.
                if (!StoredSoftwarePatches.ContainsKey(software))
                {
                    StoredSoftwarePatches[software] = new List<BaseSoftware>();
                }
                if (patch != null)
                {
                    StoredSoftwarePatches[software].Add(patch);
                }
            }
        }
        /// <summary>
        /// Gets the software that owns the patch with specified ID.
        /// </summary>
        /// <param name="id">Patch ID.</param>
        /// <returns>Software or null.</returns>

        public BaseSoftware GetSoftwareByPatchID(Guid id)
        {
            lock (StoredSoftwarePatches)
            {
                BaseSoftware result = null;
                // Dictionary enumeration order is not defined. If one patch ID sits under several
                // software entries, which owner is returned is unspecified.
                foreach (var pair in StoredSoftwarePatches)
                {
                    if (result != null)
                    {
                        break;
                    }
                    foreach (var patch in pair.Value)
                    {
                        if (patch.ID == id)
                        {
                            result = pair.Key;
                            break;
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Gets a software with specified ID. It might be a patch too.
        /// </summary>
        /// <param name="id">Software ID.</param>
        /// <returns>Software or null.</returns>
        public BaseSoftware GetSoftwareByID(Guid id)
        {
            lock (StoredSoftwarePatches)
            {
                BaseSoftware result = null;
                // Software keys are searched before patches, so a key with this ID wins over a
                // patch with the same ID. The loop does not stop early, so the last matching key
                // is the one returned.
                foreach (var software in StoredSoftwarePatches.Keys)
                {
                    if (software.ID == id)
                    {
                        result = software;
                    }
                }
                if (result == null)
                {
                    foreach (var patchesList in StoredSoftwarePatches.Values)
                    {
                        if (result != null)
                        {
                            break;
                        }
                        foreach (var patch in patchesList)
                        {
                            if (patch.ID == id)
                            {
                                result = patch;
                                break;
                            }
                        }
                    }
                    return result;
                }
                
                return result;
            }
        }
        /// <summary>
        /// Gets a list of softwares with specified name.
        /// </summary>
        /// <param name="name">Software name.</param>
        /// <returns>List of softwares or empty list.</returns>
        public List<BaseSoftware> GetSoftwaresByName(string name)
        {
            lock (StoredSoftwarePatches)
            {
                // Stored names are lower-cased but name is not, so a name with capitals never
                // matches a non-null name. A null name matches only software whose Name is null.
                return StoredSoftwarePatches.Keys.Where(s => (s.Name == null && name == null) || (s.Name != null && s.Name.ToLower().Equals(name))).ToList();
            }
        }

        /// <summary>
        /// Clears all software patches.
        /// </summary>
        public void Clear()
        {
            lock (StoredSoftwarePatches)
            {
                // Emptied in place, so every caller keeps locking the same dictionary.
                StoredSoftwarePatches.Clear();
            }
        }
    }
}
