namespace Calnevel.Downloader.Business.DownloadManagerAPI
{
    using System;
    using System.ComponentModel;
    using System.Threading;

    /// <summary>
    /// Class handling single file downloads.
    /// Contains (re-)try logic if the download was interrupted.
    /// </summary>
    public class DownloadHelper
    {
        private string _url = string.Empty;

        private string _filePath = string.Empty;

        private Guid _guid = Guid.Empty;

        private NotificationEventHandler _completeCallback;

        private readonly int MAX_RETRY_COUNT;
        private readonly int RETRY_INTERVAL;

        private IndividualDownloadHandler _downloadHandler;

        private DownloadResult _downloadResult;

        private BackgroundWorker _downloadWorker;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="maxRetryCount">The maximal amount of download retries.</param>
        /// <param name="retryInterval">Interval between each retry in milisecond.</param>
        public DownloadHelper(int maxRetryCount = 3, int retryInterval = 20 * 1000)
        {
            LogWrapper.Logger.Info($"DownloadHelper enter, max Retry Count is {maxRetryCount}, retry Interval is {retryInterval}");

            this.MAX_RETRY_COUNT = maxRetryCount;
            this.RETRY_INTERVAL = retryInterval;
        }

        /// <summary>
        /// Set the callback for notify that the download process is ended.
        /// </summary>
        /// <param name="completeCallback">The callback to inform about finished download.</param>
        public void SetDownloadCallback(
            NotificationEventHandler completeCallback)
        {
            this._completeCallback = completeCallback;
        }

        /// <summary>
        /// Start the download.
        /// </summary>
        /// <param name="url">URL of the file to download.</param>
        /// <param name="filePath">The destination path for the download. This could contain the filename.</param>
        /// <param name="guid">A unique GUID to identify the download. Useful, if more than one download is performed.</param>
        public void Start(
            string url,
            string filePath,
            Guid guid = default(Guid))
        {
            this._url = url;
            this._filePath = filePath;
            this._guid = guid;

            // The worker reads _url, _filePath and _guid from fields, so they must not change
            // until the completion callback has fired.
            this._downloadWorker = new BackgroundWorker();
            this._downloadWorker.DoWork += this.DownloadWorkerStart;
            this._downloadWorker.RunWorkerCompleted += this.DownloadWorkerCompleted;
            this._downloadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Thread entry point for the download thread.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event argument.</param>
        private void DownloadWorkerStart(
            object sender,
            DoWorkEventArgs e)
        {
            LogWrapper.Logger.Info("DownloadHelper DownloadWorkerStart enter, url is " + this._url + ", file path is " + this._filePath);
            try
            {
                // MAX_RETRY_COUNT is the total number of attempts, not the number of extra retries
                // after the first. With zero or less, no download runs and _downloadResult keeps
                // its earlier value.
                for (int i = 0; i < this.MAX_RETRY_COUNT; i++)
                {
                    // Each attempt gets a new handler. Only the last one stays in the field, so
                    // cleanup in DownloadWorkerCompleted acts on that attempt alone.
                    this._downloadHandler = new IndividualDownloadHandler(default(CancellationToken));
                    this._downloadHandler.SetUp(System.IO.Path.GetDirectoryName(this._filePath));
                    this._downloadResult = this._downloadHandler.DoDownload(
                            this._url,
                            this._filePath);

                    // Check download result. If retry is neccessary, a sleep and a retry will be done.
                    // Else there's a break;
                    if (this._downloadResult.ShouldRetry())
                    {
                        // With the defaults of 3 and 20000 ms, the waits are 20 s, 40 s and 60 s.
                        Thread.Sleep(this.RETRY_INTERVAL * (i + 1)); // retry pause is interval * loop_count, i.e. 1 * RETRY_INTERVAL, 2 * RETRY_INTERVAL ... MAX_RETRY_COUNT * RETRY_INTERVAL.
                        LogWrapper.Logger.Warn($"DownloadHelper DownloadWorkerStart, " +
                            $"Download is interrupted with result {this._downloadResult} and will be retried furthermore, " +
                            $"current retry count is {i+1} of {MAX_RETRY_COUNT}.");
                    }
                    else
                    {
                        LogWrapper.Logger.Warn($"DownloadHelper DownloadWorkerStart, " +
                            $"Download is interrupted with result {this._downloadResult} and ended without retry.");
                        break;
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                // The exception is handled here rather than passed to the worker, so
                // RunWorkerCompleted sees no error and the caller still gets a result, UNKNOWN.
                LogWrapper.Logger.Warn($"DownloadHelper DownloadWorkerStart exception, message is {ex}.");
                this._downloadResult = DownloadResult.UNKNOWN;
                this._downloadHandler?.StopDownload(); // resets everything
            }
        }

        /// <summary>
        /// Thread exit point after the download thread has finished.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event argument.</param>
        private void DownloadWorkerCompleted(
            object sender,
            RunWorkerCompletedEventArgs e)
        {
            LogWrapper.Logger.Info($"DownloadHelper DownloadWorkerCompleted, download result is {this._downloadResult}");
            // The temporary file is kept only after a complete download. The tracker file is
            // deleted whatever the outcome.
            if (DownloadResult.COMPLETE != this._downloadResult)
            {
                this._downloadHandler?.DeleteTempFile();
            }
            this._downloadHandler?.DeleteTrackerFile();

            // BackgroundWorker raises RunWorkerCompleted on the synchronization context captured
            // in RunWorkerAsync, so the callback runs there, or on a pool thread if there is none.
            // Nothing is sent if no callback was set.
            this._completeCallback?.Invoke(new NotificationEventData()
            {
                State = this._downloadResult,
                Guid = this._guid,
            });
        }
    }

    public static class DownloadResultExtension
    {
        /// <summary>
        /// Check if the given result is worth a retry.
        /// </summary>
        /// <param name="downloadResult">The result from a download just to check if it worth a retry.</param>
        /// <returns>True if the DownloadResult is worth to retry.</returns>
        public static bool ShouldRetry(this DownloadResult downloadResult)
        {
            // Only these results end the loop. Any other value, including ones added to
            // DownloadResult later, counts as worth retrying.
            if ((DownloadResult.COMPLETE == downloadResult) ||
                (DownloadResult.CANCELED == downloadResult) ||
                (DownloadResult.SECURE_TOKEN_EXPIRED == downloadResult) ||
                (DownloadResult.INSUFFICIENT_DISK_SPACE == downloadResult) ||
                (DownloadResult.FILE_NOT_FOUND == downloadResult)
                )
            {
                return false;
            }
            return true;
        }
    }
}
