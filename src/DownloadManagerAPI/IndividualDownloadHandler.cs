/*
 * Runs one download attempt for DownloadHelper. DoDownload joins the library's parts: a
 * MultiPartDownload of the URL, built over ResumingDownloads of SimpleDownloads, keeps its state in
 * a tracker file beside the target (resumed from when it exists and resume is asked for), and a
 * DownloadToFileSaver writes its parts beside the target. While it runs, dead chunks are cleaned
 * out, chunks are added and the tracker is saved. When it is done, the ".done" parts are joined
 * in order into the target. The outcome is mapped onto a DownloadResult.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Events;
using Calnevel.Downloader.Business.Download;
using Calnevel.Downloader.Business.DownloadBuilder;
using Calnevel.Downloader.Business.Observer;
using Calnevel.Downloader.Business.Utils;

namespace Calnevel.Downloader.Business.DownloadManagerAPI
{
    public class IndividualDownloadHandler
    {
        /// <summary>
        /// 64 KiB, passed to MultiPartDownload as the read buffer size.
        /// </summary>
        private const int BufferSize = 64 * 1024;
        private const int InitialChunks = 4;
        /// <summary>
        /// Checked in the watch loop before AddChunk. At most one chunk is added per interval,
        /// until eight are active.
        /// </summary>
        private const int MaxChunksInParallel = 8;
        /// <summary>
        /// How often the watch loop wakes. Stall and cancellation checks, chunk work and tracker
        /// saves each happen at most once per interval.
        /// </summary>
        private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// How long the download may go without receiving data before the attempt fails.
        /// </summary>
        public static TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

        private readonly CancellationToken _cancellationToken;
        private readonly ManualResetEvent _finished = new ManualResetEvent(false);
        private readonly object _watchLock = new object();
        private string _filePath;
        private FileInfo _trackerFile;
        private MultiPartDownload _download;
        /// <summary>
        /// These flags are set by event handlers on download threads and by StopDownload, and read
        /// by the watch loop on the thread that called DoDownload.
        /// </summary>
        private volatile bool _started;
        private volatile bool _completed;
        private volatile bool _stopRequested;
        private Exception _cancelException;
        /// <summary>
        /// Renewed by each DataReceived and compared against StallTimeout in the watch loop.
        /// </summary>
        private DateTime _lastProgress;

        public IndividualDownloadHandler(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public void SetUp(string directory)
        {
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Blocks the calling thread until the download completes, is cancelled or stalls, or
        /// StopDownload is called; only then does it return.
        /// </summary>
        public DownloadResult DoDownload(string url, string filePath, DownloadCheckResult checkResult = null, bool resume = true)
        {
            _filePath = Path.GetFullPath(filePath);
            _trackerFile = new FileInfo(_filePath + ".tracker");
            // Without resume, the part files, the target and the tracker are removed first, so
            // nothing from an earlier attempt is picked up.
            if (!resume)
            {
                DeleteTempFile();
                DeleteTrackerFile();
            }

            // The singleton is shared, so this path is replaced by whichever handler starts last.
            RuntimeTrackingSingleton.Instance.FullDownloadFileName = _filePath;
            var requestBuilder = new SimpleWebRequestBuilder();
            var downloadChecker = new DownloadChecker();
            var simpleDownloadBuilder = new SimpleDownloadBuilder(requestBuilder, downloadChecker);
            var resumingDownloadBuilder = new ResumingDownloadBuilder(requestBuilder, downloadChecker, simpleDownloadBuilder);
            _download = new MultiPartDownload(new Uri(url), BufferSize, InitialChunks, resumingDownloadBuilder, requestBuilder, downloadChecker,
                _trackerFile, Path.GetDirectoryName(_filePath), _filePath, null, checkResult);

            // The saver is disposed when the watch ends, before parts are joined or a failure is
            // mapped.
            using (var saver = new DownloadToFileSaver(_filePath))
            {
                // The saver and the handlers are attached before Start, so they see the download's
                // events from the first one on.
                saver.Attach(_download);
                _download.DownloadStarted += DownloadStarted;
                _download.DataReceived += DownloadDataReceived;
                _download.DownloadCompleted += DownloadCompleted;
                _download.DownloadCancelled += DownloadCancelled;
                // Reset just before Start, so the stall timer counts from this attempt's start.
                _lastProgress = DateTime.UtcNow;
                _download.Start();

                // A non-null result means a stop or a stall ended the attempt. It is returned as
                // is, and no parts are joined.
                DownloadResult? result = WatchDownload();
                if (result != null)
                {
                    return result.Value;
                }
            }

            // Completion wins over a cancel exception recorded before it. A null _cancelException
            // maps to TIMED_OUT_OR_FAIL.
            if (_completed)
            {
                return JoinParts();
            }
            return MapFailure(_cancelException);
        }

        /// <summary>
        /// Returns null once the download has completed or was cancelled, else the result that
        /// ended the watch.
        /// </summary>
        private DownloadResult? WatchDownload()
        {
            // WaitOne returns true once _finished is set by completion, a cancel or StopDownload.
            // After each second without that, it returns false and one round of checks runs.
            while (!_finished.WaitOne(WatchInterval))
            {
                // StopDownload takes the same lock, so no chunk is added or tracker saved after a stop.
                lock (_watchLock)
                {
                    // A StopDownload from another thread has already stopped the download.
                    if (_stopRequested) return DownloadResult.CANCELED;
                    // StopDownload takes _watchLock again, which is allowed because this thread
                    // already holds it. It also sets _stopRequested and _finished.
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        StopDownload();
                        return DownloadResult.CANCELED;
                    }
                    // Stops the download directly rather than through StopDownload, so
                    // _stopRequested stays false. For example, with the 60 s default and the last
                    // data at t=0, the first check after t=60 s returns TIMED_OUT_OR_FAIL.
                    if (DateTime.UtcNow - _lastProgress > StallTimeout)
                    {
                        LogWrapper.Logger.Warn("No data received for {0}, stopping {1}", StallTimeout, _filePath);
                        _download.Stop();
                        return DownloadResult.TIMED_OUT_OR_FAIL;
                    }
                    // Until DownloadStarted has fired, only cancellation and stalls are checked.
                    // No chunks are touched and no tracker is saved.
                    if (!_started) continue;

                    _download.CleanOutDeadChunks();
                    // A server without ranges keeps the single chunk that MultiPartDownload falls back to.
                    if (_download.RemoteHostSupportsResume() && _download.GetActiveChunks() < MaxChunksInParallel)
                    {
                        _download.AddChunk();
                    }
                    // While the tracking singleton reports its persist lock as set, this round
                    // skips saving the tracker.
                    if (!RuntimeTrackingSingleton.Instance.GetPersistLockStatus())
                    {
                        _download.PersistResumeStatusToTrackerFile();
                    }
                }
            }
            // The loop ended because _finished was set. A stop gives CANCELED; otherwise null lets
            // DoDownload decide from _completed.
            return _stopRequested ? DownloadResult.CANCELED : (DownloadResult?)null;
        }

        private void DownloadStarted(DownloadStartedEventArgs args)
        {
            _started = true;
        }

        private void DownloadDataReceived(DownloadDataReceivedEventArgs args)
        {
            _lastProgress = DateTime.UtcNow;
        }

        private void DownloadCompleted(DownloadEventArgs args)
        {
            _completed = true;
            _finished.Set();
        }

        private void DownloadCancelled(DownloadCancelledEventArgs args)
        {
            _cancelException = args.Exception;
            _finished.Set();
        }

        /// <summary>
        /// Checks run in order: 404, then any 5xx, then connect or name-resolution failures. Other
        /// web errors, such as a 403 or a timeout, fall through to TIMED_OUT_OR_FAIL. WebException
        /// is not an IOException, so it never reaches the disk branch.
        /// </summary>
        private static DownloadResult MapFailure(Exception exception)
        {
            if (exception is WebException webException)
            {
                var response = webException.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return DownloadResult.FILE_NOT_FOUND;
                }
                if (response != null && (int)response.StatusCode >= 500)
                {
                    return DownloadResult.SERVER_DOWN;
                }
                if (webException.Status == WebExceptionStatus.ConnectFailure || webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return DownloadResult.NO_CONNECTION_TO_SERVER_OR_INTERNET_DOWN;
                }
            }
            // Any IOException, whatever its cause, is reported as insufficient disk space and
            // recorded as that event.
            if (exception is IOException)
            {
                RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.InsufficientDiskSpace);
                return DownloadResult.INSUFFICIENT_DISK_SPACE;
            }
            return DownloadResult.TIMED_OUT_OR_FAIL;
        }

        /// <summary>
        /// Appends the ".done" part files in part order into the target, then deletes them.
        /// </summary>
        private DownloadResult JoinParts()
        {
            // Part i is read from target + "." + i + ".done". For example, ranges of lengths 100,
            // 0 and 50 copy parts 0 and 2, writing 150 bytes.
            try
            {
                DownloadRange[] ranges = _download.GetPartialFilesRanges();
                // FileMode.Create truncates an existing target, so the joined file holds only the
                // parts.
                using (var target = new FileStream(_filePath, FileMode.Create, FileAccess.Write))
                {
                    for (int i = 0; i < ranges.Length; i++)
                    {
                        if (ranges[i].Length <= 0) continue;
                        using (var part = File.OpenRead(PartFileName(i) + ".done"))
                        {
                            part.CopyTo(target);
                        }
                    }
                }
                // Every index is deleted, including skipped empty ones. File.Delete does not throw
                // for a file that does not exist.
                for (int i = 0; i < ranges.Length; i++)
                {
                    File.Delete(PartFileName(i) + ".done");
                }
                return DownloadResult.COMPLETE;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Joining the parts of {0} failed: {1}", _filePath, ex);
                RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.ConcatThreadFail);
                return DownloadResult.FILE_COPY_ERROR;
            }
        }

        private string PartFileName(int index)
        {
            return _filePath + "." + index;
        }

        /// <summary>
        /// Can be called from another thread. The lock makes it wait for a watch round in progress,
        /// and the ?. covers a call before DoDownload built the download. Setting _finished wakes
        /// the watch loop at once.
        /// </summary>
        public void StopDownload()
        {
            lock (_watchLock)
            {
                _stopRequested = true;
                _download?.Stop();
            }
            _finished.Set();
        }

        /// <summary>
        /// Does nothing before DoDownload has set the path. Otherwise it removes both the
        /// in-progress and the ".done" file of each of NumOfFileChunks parts, then the target.
        /// </summary>
        public void DeleteTempFile()
        {
            if (_filePath == null) return;
            for (int i = 0; i < RuntimeTrackingSingleton.NumOfFileChunks; i++)
            {
                File.Delete(PartFileName(i));
                File.Delete(PartFileName(i) + ".done");
            }
            File.Delete(_filePath);
        }

        public void DeleteTrackerFile()
        {
            // Null until DoDownload runs, so an earlier call does nothing.
            _trackerFile?.Delete();
        }
    }
}
