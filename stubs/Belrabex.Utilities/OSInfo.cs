// Stand-in for the maker's utility library: description of this computer's operating system.
using System;
using System.IO;

namespace Belrabex.Utilities
{
    public class OSInfo
    {
        private const string OsReleasePath = "/etc/os-release";

        /// <summary>
        /// The OS product name, e.g. "Windows 7" or "Debian GNU/Linux 12 (bookworm)".
        /// </summary>
        public string Base
        {
            get { return ProductName(); }
        }

        public string Version
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        public string ServicePack
        {
            get { return Environment.OSVersion.ServicePack ?? string.Empty; }
        }

        public string Arch
        {
            get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; }
        }

        internal static string ProductName()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                return WindowsName(os.Version);
            }

            try
            {
                if (File.Exists(OsReleasePath))
                {
                    string name = null;
                    foreach (string line in File.ReadAllLines(OsReleasePath))
                    {
                        if (line.StartsWith("PRETTY_NAME="))
                        {
                            return Unquote(line.Substring("PRETTY_NAME=".Length));
                        }
                        if (line.StartsWith("NAME="))
                        {
                            name = Unquote(line.Substring("NAME=".Length));
                        }
                    }
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
            catch (Exception)
            {
                // Falls back to the platform name below.
            }
            return os.Platform.ToString();
        }

        private static string WindowsName(Version version)
        {
            switch (version.Major * 10 + version.Minor)
            {
                case 51:
                    return "Windows XP";
                case 52:
                    return "Windows Server 2003";
                case 60:
                    return "Windows Vista";
                case 61:
                    return "Windows 7";
                case 62:
                    return "Windows 8";
                case 63:
                    return "Windows 8.1";
                case 100:
                    return "Windows 10";
                default:
                    return "Windows NT " + version.Major + "." + version.Minor;
            }
        }

        private static string Unquote(string value)
        {
            return value.Trim().Trim('"', '\'');
        }
    }
}
