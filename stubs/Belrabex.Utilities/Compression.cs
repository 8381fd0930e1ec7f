// Stand-in for the maker's utility library: compression helpers (trace archive, catalog decompression).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Belrabex.Utilities
{
    public static class Compression
    {
        private const string LogsFolderName = "logs";
        private const string TracesArchiveName = "traces.zip";

        /// <summary>
        /// Packs the files of the "logs" folder under <see cref="CommonAlvelioData.AlvelioCommonDataDirectory"/> into
        /// "traces.zip" in that folder, replacing an earlier archive; does nothing when there are none.
        /// </summary>
        public static void Ziptraces()
        {
            string logsFolder = Path.Combine(CommonAlvelioData.AlvelioCommonDataDirectory, LogsFolderName);
            if (!Directory.Exists(logsFolder))
            {
                return;
            }

            string archivePath = Path.Combine(logsFolder, TracesArchiveName);
            string[] files = Directory.GetFiles(logsFolder)
                                      .Where(f => !f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                                                  && !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                                      .ToArray();
            if (files.Length == 0)
            {
                return;
            }

            // The files are copied to a staging folder first, since log files may still be open for
            // writing by the logger.
            string stagingFolder = Path.Combine(Path.GetTempPath(), "traces-" + Guid.NewGuid().ToString("N"));
            string temporaryPath = archivePath + ".tmp";
            try
            {
                Directory.CreateDirectory(stagingFolder);
                foreach (string file in files)
                {
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = new FileStream(Path.Combine(stagingFolder, Path.GetFileName(file)), FileMode.Create, FileAccess.Write))
                    {
                        source.CopyTo(target);
                    }
                }
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
                ZipFile.CreateFromDirectory(stagingFolder, temporaryPath);
            }
            finally
            {
                if (Directory.Exists(stagingFolder))
                {
                    Directory.Delete(stagingFolder, true);
                }
            }

            if (File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }
            File.Move(temporaryPath, archivePath);
        }

        /// <summary>
        /// GZip-decompresses the data; <paramref name="decompressedLength"/> is set to the length of the result.
        /// </summary>
        public static byte[] Decompress(byte[] data, ref int decompressedLength)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (var input = new MemoryStream(data))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                byte[] result = output.ToArray();
                decompressedLength = result.Length;
                return result;
            }
        }
    }
}
