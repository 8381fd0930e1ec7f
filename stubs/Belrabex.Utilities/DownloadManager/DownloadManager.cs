// Stand-in for the maker's download manager: the process-wide download queue.
using System;
using System.Collections.Generic;
using BELRABEX.DownloadManager.Lib.FileDownloads;

namespace BELRABEX.DownloadManager.Lib
{
    public delegate void OnJobAdded(FileDownloadJob job);

    /// <summary>
    /// One download queue for the whole process.
    /// </summary>
    public static class DownloadManager
    {
        public static event OnJobAdded OnJobAdded;

        public static int ConcurrentDownloadLimit { get; set; }

        public static void Start()
        {
            throw new NotImplementedException("issue 6");
        }

        public static void Pause()
        {
            throw new NotImplementedException("issue 6");
        }

        public static void Resume()
        {
            throw new NotImplementedException("issue 6");
        }

        public static void ShutDown()
        {
            throw new NotImplementedException("issue 6");
        }

        /// <summary>
        /// Queues a job; a job whose id is already queued throws.
        /// </summary>
        public static void AddDownload(FileDownloadJob job)
        {
            throw new NotImplementedException("issue 6");
        }

        public static void RemoveDownload(Guid id)
        {
            throw new NotImplementedException("issue 6");
        }

        /// <summary>
        /// Removes the job and the jobs that depend on it through Prerequisite.
        /// </summary>
        public static void RemoveDownloadRecursive(Guid id)
        {
            throw new NotImplementedException("issue 6");
        }

        public static List<FileDownloadJob> GetAll()
        {
            throw new NotImplementedException("issue 6");
        }

        /// <summary>
        /// The jobs whose Context equals the argument.
        /// </summary>
        public static List<FileDownloadJob> GetByContext(object context)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
