// Stand-in for the maker's download manager: one file to download.
using System;
using System.IO;

namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
    /// <summary>
    /// A file at SourceURL, saved as CompletePath (the local directory and the URL's file name).
    /// </summary>
    public class FileDownload
    {
        public FileDownload(Guid id, string sourceUrl, string localDirectory, string remoteDirectory)
        {
            ID = id;
            SourceURL = sourceUrl;
            LocalDirectory = localDirectory;
            RemoteDirectory = remoteDirectory;
            Name = FileNameOf(sourceUrl);
            CompletePath = Path.Combine(localDirectory, Name);
        }

        public Guid ID { get; }

        public string SourceURL { get; }

        /// <summary>
        /// The file name taken from the URL.
        /// </summary>
        public string Name { get; }

        public string CompletePath { get; }

        internal string LocalDirectory { get; }

        internal string RemoteDirectory { get; }

        private static string FileNameOf(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url;
            int slash = path.LastIndexOfAny(new[] { '/', '\\' });
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }
    }
}
