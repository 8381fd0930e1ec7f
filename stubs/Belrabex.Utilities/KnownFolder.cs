// Stand-in for the maker's utility library: Windows shell folders (CSIDL and known folder ids) mapped to this machine's folders.
using System;
using System.Collections.Generic;
using System.IO;

namespace Belrabex.Utilities
{
    /// <summary>
    /// A handful of the Windows CSIDL folder names, with their Windows values.
    /// </summary>
    public enum CSIDL
    {
        DESKTOP = 0x0000,
        PROGRAMS = 0x0002,
        PERSONAL = 0x0005,
        APPDATA = 0x001a,
        LOCAL_APPDATA = 0x001c,
        COMMON_APPDATA = 0x0023,
        WINDOWS = 0x0024,
        SYSTEM = 0x0025,
        PROGRAM_FILES = 0x0026,
        PROGRAM_FILES_COMMON = 0x002b
    }

    public class KnownFolderId
    {
        public KnownFolderId(Guid id, string name)
        {
            ID = id;
            Name = name;
        }

        public Guid ID { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Well-known folder ids (the public Windows KNOWNFOLDERID values).
    /// </summary>
    public static class KnownFolderIds
    {
        internal static readonly Guid Desktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
        internal static readonly Guid Documents = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
        internal static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        internal static readonly Guid LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        internal static readonly Guid Pictures = new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB");
        internal static readonly Guid ProgramData = new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");
        internal static readonly Guid RoamingAppData = new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D");
        internal static readonly Guid Videos = new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC");

        public static IEnumerable<KnownFolderId> GetIDList()
        {
            return new List<KnownFolderId>
            {
                new KnownFolderId(Desktop, "Desktop"),
                new KnownFolderId(Documents, "Documents"),
                new KnownFolderId(Downloads, "Downloads"),
                new KnownFolderId(LocalAppData, "LocalAppData"),
                new KnownFolderId(Pictures, "Pictures"),
                new KnownFolderId(ProgramData, "ProgramData"),
                new KnownFolderId(RoamingAppData, "RoamingAppData"),
                new KnownFolderId(Videos, "Videos")
            };
        }
    }

    public static class KnownFolder
    {
        /// <summary>
        /// The folder's path on this machine, or null when it has none.
        /// </summary>
        public static string GetCsidlFolderPath(CSIDL csidl)
        {
            switch (csidl)
            {
                case CSIDL.DESKTOP:
                    return SpecialFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case CSIDL.PROGRAMS:
                    return SpecialFolderPath(Environment.SpecialFolder.Programs);
                case CSIDL.PERSONAL:
                    return SpecialFolderPath(Environment.SpecialFolder.Personal);
                case CSIDL.APPDATA:
                    return SpecialFolderPath(Environment.SpecialFolder.ApplicationData);
                case CSIDL.LOCAL_APPDATA:
                    return SpecialFolderPath(Environment.SpecialFolder.LocalApplicationData);
                case CSIDL.COMMON_APPDATA:
                    return SpecialFolderPath(Environment.SpecialFolder.CommonApplicationData);
                case CSIDL.WINDOWS:
                    return SpecialFolderPath(Environment.SpecialFolder.Windows);
                case CSIDL.SYSTEM:
                    return SpecialFolderPath(Environment.SpecialFolder.System);
                case CSIDL.PROGRAM_FILES:
                    return SpecialFolderPath(Environment.SpecialFolder.ProgramFiles);
                case CSIDL.PROGRAM_FILES_COMMON:
                    return SpecialFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The path of a folder of <see cref="KnownFolderIds.GetIDList"/>, or null for other ids or
        /// when this machine has no such folder.
        /// </summary>
        public static string GetKnownFolderPath(Guid id)
        {
            if (id == KnownFolderIds.Desktop)
                return SpecialFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (id == KnownFolderIds.Documents)
                return SpecialFolderPath(Environment.SpecialFolder.MyDocuments);
            if (id == KnownFolderIds.LocalAppData)
                return SpecialFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (id == KnownFolderIds.Pictures)
                return SpecialFolderPath(Environment.SpecialFolder.MyPictures);
            if (id == KnownFolderIds.ProgramData)
                return SpecialFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (id == KnownFolderIds.RoamingAppData)
                return SpecialFolderPath(Environment.SpecialFolder.ApplicationData);
            if (id == KnownFolderIds.Videos)
                return SpecialFolderPath(Environment.SpecialFolder.MyVideos);
            // On Windows the Downloads known folder resolves to wherever that folder is currently
            // set, which can differ from the profile; this stub always returns a Downloads folder
            // directly under the user profile, and it does not check that the folder exists.
            if (id == KnownFolderIds.Downloads)
            {
                string profile = SpecialFolderPath(Environment.SpecialFolder.UserProfile);
                return profile == null ? null : Path.Combine(profile, "Downloads");
            }
            // Windows defines many more known folder ids than the eight checked above, but this
            // stub returns null for every id not listed.
            return null;
        }

        private static string SpecialFolderPath(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            return string.IsNullOrEmpty(path) ? null : path;
        }
    }
}
