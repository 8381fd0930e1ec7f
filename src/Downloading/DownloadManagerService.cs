using BELRABEX.DownloadManager.Lib;
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System.Collections.Generic;

namespace Agent.Core.Downloading
{
	/// <summary>
	/// Defines the <see cref="DownloadManagerService" />
	/// </summary>
	public static class DownloadManagerService
	{
		/// <summary>
		/// The GetAllJobs
		/// </summary>
		/// <returns>List of <see cref="FileDownloadJob"/></returns>
		public static List<FileDownloadJob> GetAllJobs()
		{
			return DownloadManager.GetAll();
		}

        /// <summary>
        /// The GetDownloadCountByContext
        /// </summary>
        /// <param name="context"></param>
        /// <returns>int</returns>
        public static int GetDownloadCountByContext(object context)
        {
            var fileDownloadJob = DownloadManager.GetByContext(context);
            return fileDownloadJob.Count;
        }

        /// <summary>
        /// The SubscribeOnJobAddedMethod
        /// </summary>
        /// <param name="onJobAdded">The onJobAdded<see cref="OnJobAdded"/></param>
        public static void SubscribeOnJobAddedMethod(OnJobAdded onJobAdded)
        {
            // Adds to a static event; each call adds another handler, and nothing here removes it,
            // so the handler stays referenced.
            DownloadManager.OnJobAdded += onJobAdded;
        }

        /// <summary>
        /// The ShutDown
        /// </summary>
        public static void ShutDown()
		{
			// Shuts down the shared DownloadManager for the whole process, not a single job.
			DownloadManager.ShutDown();
		}
	}
}
