// Stand-in for the maker's download manager: the process-wide download queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BELRABEX.DownloadManager.Lib.FileDownloads;
using Belrabex.Utilities;
using log4net;

namespace BELRABEX.DownloadManager.Lib
{
    public delegate void OnJobAdded(FileDownloadJob job);

    /// <summary>
    /// One download queue for the whole process. Jobs run in order of priority, then
    /// SequencetialDownloadRank, then insertion; a job waits while its Prerequisite is queued or running.
    /// A job leaves the queue when it finishes (completed or failed); a failed job takes the jobs
    /// that wait on it along.
    /// </summary>
    public static class DownloadManager
    {
        private const int ReadWriteTimeoutMilliseconds = 60000;

        private static readonly TimeSpan ShutDownWait = TimeSpan.FromSeconds(5);

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DownloadManager));

        private static readonly object Sync = new object();
        private static readonly object NotifySync = new object();

        // Queued and running jobs, in insertion order.
        private static readonly List<FileDownloadJob> Jobs = new List<FileDownloadJob>();

        private static readonly Dictionary<FileDownloadJob, Download> Running = new Dictionary<FileDownloadJob, Download>();

        private static bool started;

        private static bool paused;

        public static event OnJobAdded OnJobAdded;

        public static int ConcurrentDownloadLimit { get; set; }

        public static void Start()
        {
            lock (Sync)
            {
                started = true;
                Logger.Debug("DownloadManager: started");
                Dispatch();
            }
        }

        /// <summary>
        /// No new download starts; running ones finish.
        /// </summary>
        public static void Pause()
        {
            lock (Sync)
            {
                paused = true;
                foreach (var job in Jobs.Where(j => j.State == FileDownloadJob.DownloadState.QUEUED))
                {
                    job.State = FileDownloadJob.DownloadState.PAUSED;
                }
                Logger.Debug("DownloadManager: paused");
            }
        }

        public static void Resume()
        {
            lock (Sync)
            {
                paused = false;
                foreach (var job in Jobs.Where(j => j.State == FileDownloadJob.DownloadState.PAUSED))
                {
                    job.State = FileDownloadJob.DownloadState.QUEUED;
                }
                Logger.Debug("DownloadManager: resumed");
                Dispatch();
            }
        }

        /// <summary>
        /// Stops dispatching, drops every job and cancels running downloads (no events), waiting a few seconds for them.
        /// </summary>
        public static void ShutDown()
        {
            List<Thread> threads;
            lock (Sync)
            {
                started = false;
                threads = Running.Values.Select(d => d.Thread).ToList();
                foreach (var download in Running.Values)
                {
                    download.Cancel();
                }
                Running.Clear();
                Jobs.Clear();
                Logger.DebugFormat("DownloadManager: shut down, cancelling {0} running download(s)", threads.Count);
            }

            var deadline = DateTime.UtcNow + ShutDownWait;
            foreach (var thread in threads)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !thread.Join(left))
                {
                    Logger.Warn("DownloadManager: a cancelled download did not end in time");
                    break;
                }
            }
        }

        /// <summary>
        /// Queues a job; a job whose id is already queued throws.
        /// </summary>
        public static void AddDownload(FileDownloadJob job)
        {
            if (job == null || job.FileDownload == null)
            {
                throw new ArgumentNullException("job");
            }

            lock (Sync)
            {
                if (Jobs.Any(j => j.FileDownload.ID == job.FileDownload.ID))
                {
                    throw new InvalidOperationException("A download with id " + job.FileDownload.ID + " is already queued");
                }
                job.State = paused ? FileDownloadJob.DownloadState.PAUSED : FileDownloadJob.DownloadState.QUEUED;
                Jobs.Add(job);
                Logger.DebugFormat("DownloadManager: queued {0} ({1}) from {2}, prerequisite {3}",
                    job.FileDownload.ID, job.FileDownload.Name, job.FileDownload.SourceURL, job.Prerequisite);
            }

            var handler = OnJobAdded;
            if (handler != null)
            {
                try
                {
                    handler(job);
                }
                catch (Exception e)
                {
                    Logger.Warn("DownloadManager: an OnJobAdded handler failed", e);
                }
            }

            lock (Sync)
            {
                Dispatch();
            }
        }

        /// <summary>
        /// Drops the job with that FileDownload.ID; a running one is cancelled without events.
        /// </summary>
        public static void RemoveDownload(Guid id)
        {
            lock (Sync)
            {
                var job = Jobs.FirstOrDefault(j => j.FileDownload.ID == id);
                if (job != null)
                {
                    Remove(job);
                    Dispatch();
                }
            }
        }

        /// <summary>
        /// Removes the job and the jobs that depend on it through Prerequisite.
        /// </summary>
        public static void RemoveDownloadRecursive(Guid id)
        {
            lock (Sync)
            {
                RemoveChain(id);
                Dispatch();
            }
        }

        public static List<FileDownloadJob> GetAll()
        {
            lock (Sync)
            {
                return Ordered().ToList();
            }
        }

        /// <summary>
        /// The jobs whose Context equals the argument.
        /// </summary>
        public static List<FileDownloadJob> GetByContext(object context)
        {
            lock (Sync)
            {
                return Ordered().Where(j => Equals(j.Context, context)).ToList();
            }
        }

        private static IEnumerable<FileDownloadJob> Ordered()
        {
            // OrderBy is stable, so insertion order breaks ties.
            return Jobs.OrderByDescending(j => j.Priority).ThenBy(j => j.SequencetialDownloadRank);
        }

        // Called under Sync.
        private static void Dispatch()
        {
            if (!started || paused)
            {
                return;
            }

            int limit = ConcurrentDownloadLimit > 0 ? ConcurrentDownloadLimit : 1;
            foreach (var job in Ordered().ToList())
            {
                if (Running.Count >= limit)
                {
                    break;
                }
                if (job.State != FileDownloadJob.DownloadState.QUEUED ||
                    (job.Prerequisite != Guid.Empty && Jobs.Any(j => j != job && j.FileDownload.ID == job.Prerequisite)))
                {
                    continue;
                }

                job.State = FileDownloadJob.DownloadState.DOWNLOADING;
                var download = new Download(job);
                Running[job] = download;
                download.Thread.Start();
            }
        }

        // Called under Sync.
        private static void Remove(FileDownloadJob job)
        {
            Jobs.Remove(job);
            Download download;
            if (Running.TryGetValue(job, out download))
            {
                Running.Remove(job);
                download.Cancel();
            }
            Logger.DebugFormat("DownloadManager: removed {0} ({1})", job.FileDownload.ID, job.FileDownload.Name);
        }

        // Called under Sync: removes the job with that id, if queued, and every job waiting on it, transitively.
        private static void RemoveChain(Guid id)
        {
            var ids = new Queue<Guid>();
            ids.Enqueue(id);
            while (ids.Count > 0)
            {
                var current = ids.Dequeue();
                foreach (var job in Jobs.Where(j => j.FileDownload.ID == current || j.Prerequisite == current).ToList())
                {
                    Remove(job);
                    if (job.FileDownload.ID != current)
                    {
                        ids.Enqueue(job.FileDownload.ID);
                    }
                }
            }
        }

        // Runs on the download's own thread.
        private static void Run(Download download)
        {
            var job = download.Job;
            var file = job.FileDownload;
            var state = FileDownloadJob.DownloadState.ERROR;
            bool fileCreated = false;

            try
            {
                Logger.InfoFormat("DownloadManager: downloading {0} to {1}", file.SourceURL, file.CompletePath);
                var folder = Path.GetDirectoryName(file.CompletePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var request = file.SourceURL.ToWebReq(null);
                request.ReadWriteTimeout = ReadWriteTimeoutMilliseconds;
                if (!download.SetRequest(request))
                {
                    return;
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    long expected = response.ContentLength;
                    long received = 0;
                    try
                    {
                        using (var input = response.GetResponseStream())
                        using (var output = new FileStream(file.CompletePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            fileCreated = true;
                            var buffer = new byte[81920];
                            int read;
                            while (!download.Cancelled && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                received += read;
                            }
                        }
                    }
                    catch (Exception e) when (expected >= 0 && !download.Cancelled)
                    {
                        // The body broke off: what is on disk is not what was announced.
                        Logger.Warn("DownloadManager: " + file.SourceURL + " broke off after " + received + " of " + expected + " bytes", e);
                    }

                    if (download.Cancelled)
                    {
                        return;
                    }
                    if (expected >= 0 && received != expected)
                    {
                        Logger.WarnFormat("DownloadManager: {0} gave {1} bytes, announced {2}", file.SourceURL, received, expected);
                        state = FileDownloadJob.DownloadState.LOCAL_SIZE_DIFFERENT;
                    }
                    else
                    {
                        Logger.InfoFormat("DownloadManager: {0} downloaded ({1} bytes)", file.Name, received);
                        state = FileDownloadJob.DownloadState.COMPLETED;
                    }
                }
            }
            catch (Exception e)
            {
                if (!download.Cancelled)
                {
                    Logger.WarnFormat("DownloadManager: download of {0} failed: {1}", file.SourceURL, e.Message);
                    Logger.Debug("DownloadManager: download failure", e);
                }
            }
            finally
            {
                if (download.Cancelled && fileCreated)
                {
                    TryDelete(file.CompletePath);
                }
            }

            lock (Sync)
            {
                if (download.Cancelled)
                {
                    return;
                }
                job.State = state;
            }

            // Handlers run one at a time and before the job leaves the queue, so a job waiting on
            // this one starts only after its completion has been handled.
            lock (NotifySync)
            {
                try
                {
                    if (state == FileDownloadJob.DownloadState.COMPLETED)
                    {
                        job.RaiseCompleted();
                    }
                    else
                    {
                        job.RaiseError();
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("DownloadManager: a handler of " + file.Name + " failed", e);
                }
            }

            lock (Sync)
            {
                if (download.Cancelled)
                {
                    return;
                }
                Running.Remove(job);
                Jobs.Remove(job);
                if (state != FileDownloadJob.DownloadState.COMPLETED)
                {
                    // Jobs waiting on a failed download cannot follow it.
                    RemoveChain(file.ID);
                }
                Dispatch();
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Debug("DownloadManager: could not delete " + path, e);
            }
        }

        /// <summary>
        /// A running download: its thread, its request and whether it was cancelled.
        /// </summary>
        private sealed class Download
        {
            private HttpWebRequest request;

            private volatile bool cancelled;

            public Download(FileDownloadJob job)
            {
                Job = job;
                Thread = new Thread(() => Run(this)) { IsBackground = true, Name = "Download " + job.FileDownload.Name };
            }

            public FileDownloadJob Job { get; }

            public Thread Thread { get; }

            public bool Cancelled
            {
                get { return cancelled; }
            }

            // False when already cancelled.
            public bool SetRequest(HttpWebRequest webRequest)
            {
                lock (this)
                {
                    request = webRequest;
                    return !cancelled;
                }
            }

            public void Cancel()
            {
                HttpWebRequest toAbort;
                lock (this)
                {
                    cancelled = true;
                    toAbort = request;
                }
                if (toAbort != null)
                {
                    toAbort.Abort();
                }
            }
        }
    }
}
