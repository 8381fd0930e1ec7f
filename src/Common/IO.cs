using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Agent.Core.Configuration;
using Belrabex.Utilities;
using Belrabex.Utilities.Configuration.DebugFlags;

namespace Agent.Core.Common
{
    public static class IO
    {
        #region Private Variables

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(IO).FullName);

        #endregion

        #region Public Functions

        /// <summary>
        /// Matches a directory name, replacing variable names with actual paths on disk
        /// </summary>
        /// <param name="dirPath">Directory to match</param>
        /// <returns><c>True</c> if the directory exists on disk, <c>False</c> otherwise</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DirectoryExists(string dirPath)
        {
            var dirExistOnDisk = false;

            // Only the leading "Root\" is rewritten.
            if (dirPath.StartsWith("Root\\"))
            {
                dirPath = "Pathname\\" + dirPath.Substring("Root\\".Length);
            }

            var parsedDir = ExtractDirVariable(dirPath);
            if (!string.IsNullOrEmpty(parsedDir))
            {
                // The backslash before the variable is replaced too. The folder from GetPath must
                // therefore supply everything up to the next separator.
                dirPath = dirPath.Replace(@"\%" + parsedDir + @"%", Constants.Directories.GetPath(parsedDir));
            }
            dirExistOnDisk = Directory.Exists(dirPath);

            // A path without a variable is checked as given. A null dirPath throws at StartsWith.
            return dirExistOnDisk;
        }

        /// <summary>
        /// Checks whether the specified file exists if infection meta data scheme
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns><c>True</c> if the file exists on disk, <c>False</c> otherwise</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FileExists(string fileName)
        {
            var existOnDisk = false;
            string fullPathX86 = string.Empty;
            string fullPath = string.Empty;

            CheckFileExist(fileName, ref fullPath, ref fullPathX86);

            // Case for X86 drive letter
            if (!string.IsNullOrEmpty(fullPathX86))
            {
                // Look for X86 complete file path
                existOnDisk = File.Exists(fullPathX86);
            }

            if (!string.IsNullOrEmpty(fullPath) && !existOnDisk)
            {
                // Look for complete file path
                existOnDisk = File.Exists(fullPath);
            }

            return existOnDisk;
        }

        /// <summary>
        /// Checks whether the specified file exists in the manner used for rootkits
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckInfection(string fileName, out string location)
        {
            var existOnDisk = false;
            // location stays empty whenever false is returned.
            location = string.Empty;
            string fullPathX86 = string.Empty;
            string fullPath = string.Empty;

            CheckFileExist(fileName, ref fullPath, ref fullPathX86);

            // Case for X86 drive letter
            if (!string.IsNullOrEmpty(fullPathX86))
            {
                // Look for X86 complete file path
                existOnDisk = File.Exists(fullPathX86);
                if (existOnDisk)
                {
                    location = fullPathX86;
                }
            }

            // The second path is consulted only when the X86 path is missing or not found.
            if (!string.IsNullOrEmpty(fullPath) && !existOnDisk)
            {
                // Look for complete file path
                existOnDisk = File.Exists(fullPath);
                if (existOnDisk)
                {
                    location = fullPath;
                }
            }

            return existOnDisk;
        }

        /// <summary>
        /// This returns true only when a candidate file exists and its MD5 matches md5. The
        /// candidates are the X86 path, the full path, then parentDir joined with fileName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool BinaryExists(string fileName, string md5, string parentDir)
        {
            var existOnDisk = false;
            string fullPathX86 = string.Empty;
            string fullPath = string.Empty;

            CheckFileExist(fileName, ref fullPath, ref fullPathX86);

            // The log lists only the non-empty candidates, so it shows which paths were compared.
            DebugFlagsCtrl.AssumeSet(
                CommonAlvelioData.Registry.DumpMatcherInformation,
                () =>
                {
                    _logger.DebugFormat(
                        "Original FileName: {0} : Named FileName: {1}",
                        fileName, string.Join(", ", new[] { fullPath, fullPathX86, parentDir }.Where(p => !string.IsNullOrEmpty(p))));
                });

            // Case for X86 drive letter
            if (!string.IsNullOrEmpty(fullPathX86))
            {
                // Look for X86 complete file path
                existOnDisk = MD5Compare(fullPathX86, md5);
            }

            if (!string.IsNullOrEmpty(fullPath) && !existOnDisk)
            {
                existOnDisk = MD5Compare(fullPath, md5);
            }

            // The parent folder is tried last, and only when neither resolved path matched the
            // checksum.
            if (!existOnDisk && !string.IsNullOrEmpty(parentDir))
            {
                //try with parent dir
                var trimFileName = fileName;
                // The leading backslash is stripped for the same Path.Combine reason as in
                // CheckFileExist.
                if (fileName.StartsWith("\\"))
                {
                    trimFileName = fileName.Substring(1, fileName.Length - 1);
                }
                var extFullPath = Path.Combine(parentDir, trimFileName);
                existOnDisk = MD5Compare(extFullPath, md5);
            }


            return existOnDisk;
        }

        #endregion Public Functions

        #region Private Function

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CheckFileExist(string fileName, ref string fullPath, ref string fullPathX86)
        {
            bool existOnDisk = false;
            string pathX86 = string.Empty;
            string path = string.Empty;

            if (fileName.StartsWith("Root\\"))
            {
                fileName = "Pathname\\" + fileName.Substring("Root\\".Length);
            }

            // Parse the file name for variables to replace for proper processing:
            // Example: System32\\regmon.sys without the preamble
            var parsedFilename = ExtractDirVariable(fileName);
            if (!string.IsNullOrEmpty(parsedFilename))
            {
                pathX86 = fileName.Replace(@"\%" + parsedFilename + @"%", Constants.Directories.GetPath(parsedFilename));
            }
            else
            {
                // For infection deletion code, files will exist in current directory with prepended '\'
                var rootDirPath = Constants.Directories.GetPath("BASE_PATH");
                var rootDirPathX86 = Constants.Directories.GetPath("BASE_PATH_X86");
                var fileNameTrim = fileName;
                // The leading backslash must go. Path.Combine treats "\a.sys" as rooted and would
                // drop the base folder.
                if (fileName.StartsWith("\\"))
                {
                    fileNameTrim = fileName.Substring(1, fileName.Length - 1);
                }

                if (!string.IsNullOrEmpty(rootDirPath))
                {
                    path = rootDirPath == string.Empty ? string.Empty : Path.Combine(rootDirPath, fileNameTrim);
                    rootDirPathX86 = Constants.Directories.GetPath("BASE_PATH_X86");
                }

                // If BASE_PATH_X86 is empty, the untrimmed name is used as given. It then resolves
                // against the process's current directory.
                pathX86 = rootDirPathX86 == string.Empty ? fileName : Path.Combine(rootDirPathX86, fileNameTrim);
            }

            if (!string.IsNullOrEmpty(path))
            {
                // Look for complete file path
                existOnDisk = File.Exists(path);
                if (existOnDisk)
                {
                    fullPathX86 = path;
                }
            }

            // Both candidates are kept when both exist, so BinaryExists can compare each.
            if (!string.IsNullOrEmpty(pathX86))
            {
                // Look for X86 complete file path
                existOnDisk = File.Exists(pathX86);
                if (existOnDisk)
                {
                    fullPath = pathX86;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetParsedPath(string path)
        {
            var parsedPath = path;
            // Only the first variable is expanded. A path without one is returned unchanged.
            var parsedDir = ExtractDirVariable(parsedPath);
            if (!string.IsNullOrEmpty(parsedDir))
            {
                parsedPath = path.Replace(@"\%" + parsedDir + @"%", Constants.Directories.GetPath(parsedDir));
            }
            return parsedPath;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExtractDirVariable(string directory)
        {
            // A variable only counts when it follows a backslash. The match is lazy, so only the
            // first variable is taken. For "Pathname\%VAR%\a.sys" this yields "VAR". An empty
            // "\%%" yields "", which is treated as no variable.
            Match match = Regex.Match(directory, @"\\%(?<dirvariable>.*?)%.*", RegexOptions.IgnoreCase);

            var dirVariable = string.Empty;
            if (match.Success)
            {
                dirVariable = match.Groups["dirvariable"].Value;
            }

            return dirVariable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool MD5Compare(string path, string md5)
        {
            var match = false;

            if (File.Exists(path))
            {
                // An expected MD5 of "<empty>" or "" means the file's existence alone counts as a
                // match.
                if (md5 == "<empty>" || md5 == "")
                {
                    match = true;
                }
                else
                {
                    var pathMd5 = SecurityUtility.CalculateChecksum(path);
                    // The hex comparison ignores case, so upper and lower case checksums both
                    // match.
                    match = string.Equals(pathMd5, md5, StringComparison.OrdinalIgnoreCase);
                    if (!match)
                    {
                        DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation, () => _logger.DebugFormat("Path: {0} : PathMD5: {1} : Incoming Md5: {2}", path, pathMd5, md5));
                    }
                }
            }
            else
            {
                DebugFlagsCtrl.AssumeSet(CommonAlvelioData.Registry.DumpMatcherInformation, () => _logger.DebugFormat("Path: {0} - File Not Found", path));
            }

            return match;
        }

        #endregion Private Function
}
}
