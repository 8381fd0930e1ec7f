// Stand-in for the maker's download manager: a queued download and its outcome.
namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
    public delegate void FileDownloadJobEventHandler(FileDownloadJob job);

    /// <summary>
    /// A FileDownload in the queue, with its priority, state and completion events.
    /// </summary>
    public class FileDownloadJob
    {
        public enum DownloadPriority
        {
            LOW,
            MEDIUM,
            HIGH
        }

        public enum DownloadState
        {
            QUEUED,
            DOWNLOADING,
            COMPLETED,
            ERROR,
            LOCAL_SIZE_DIFFERENT,
            PAUSED
        }

        public FileDownloadJob(FileDownload fileDownload, DownloadPriority priority)
        {
            FileDownload = fileDownload;
            Priority = priority;
            State = DownloadState.QUEUED;
        }

        public event FileDownloadJobEventHandler OnCompleted;

        public event FileDownloadJobEventHandler OnError;

        public FileDownload FileDownload { get; }

        internal DownloadPriority Priority { get; }

        public DownloadState State { get; internal set; }

        /// <summary>
        /// Caller's tag; jobs are looked up by it (DownloadManager.GetByContext).
        /// </summary>
        public object Context { get; set; }

        /// <summary>
        /// ID of the download that must complete first; Guid.Empty for none.
        /// </summary>
        public System.Guid Prerequisite { get; set; }

        public int SequencetialDownloadRank { get; set; }

        internal void RaiseCompleted()
        {
            var handler = OnCompleted;
            if (handler != null)
            {
                handler(this);
            }
        }

        internal void RaiseError()
        {
            var handler = OnError;
            if (handler != null)
            {
                handler(this);
            }
        }
    }
}
