/*
 * Runs one download on a BackgroundWorker and repeats it, with a growing pause, while the result
 * counts as retryable; then it cleans up and notifies the caller. Start stores the URL, path and
 * id and launches the worker. Each attempt builds a fresh IndividualDownloadHandler and stores it,
 * with its result, in fields that the completion handler reads later. The completion handler
 * deletes the temp file unless the result is COMPLETE, deletes the tracker file, and passes the
 * result and id to the callback from SetDownloadCallback. That callback is only reached if it is
 * set before the worker finishes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace Calnevel.Downloader.Business.DownloadManagerAPI
{
    public class DownloadHelper
    {
        /// <summary>
        /// Total number of attempts, not extra retries; with zero the loop never runs and the
        /// result stays at its enum default.
        /// </summary>
        private readonly int MAX_RETRY_COUNT; 
        /// <summary>
        /// Base wait in milliseconds, multiplied by the attempt number before each retry.
        /// </summary>
        private readonly int RETRY_INTERVAL;
        private string _url = string.Empty;
        private string _filePath = string.Empty;
        private Guid _guid = Guid.Empty;

        private NotificationEventHandler _completeCallback;
        /// <summary>
        /// Written on the worker thread and read by the completion handler; each attempt replaces
        /// it, so cleanup only touches the last attempt's files.
        /// </summary>
        private IndividualDownloadHandler _downloadHandler;
        private DownloadResult _downloadResult;
        private BackgroundWorker _downloadWorker;

        public DownloadHelper(int maxRetryCount = 3, int retryInterval = 20 * 1000)
        {
            LogWrapper.Logger.Info($"DownloadHelper enter, max Retry Count is {maxRetryCount}, retry Interval is {retryInterval}");
            this.MAX_RETRY_COUNT = maxRetryCount;
            this.RETRY_INTERVAL = retryInterval;
        }

        public void SetDownloadCallback(NotificationEventHandler completeCallback)
        {
            this._completeCallback = completeCallback;
        }

        public void Start(string url, string filePath, Guid guid = default(Guid))
        {
            this._url = url;
            this._filePath = filePath;
            this._guid = guid;

            this._downloadWorker = new BackgroundWorker();
            this._downloadWorker.DoWork += this.DownloadWorkerStart;
            this._downloadWorker.RunWorkerCompleted += this.DownloadWorkerCompleted;
            this._downloadWorker.RunWorkerAsync();
        }

        private void DownloadWorkerStart(object sender, DoWorkEventArgs e)
        {
            LogWrapper.Logger.Info($"DownloadHelper DownloadWorkerStart enter, url is {this._url}, file path is {this._filePath}");
            try
            {
                for (int currentRetryCount = 0; currentRetryCount < this.MAX_RETRY_COUNT; currentRetryCount++)
                {
                    this._downloadHandler = new IndividualDownloadHandler(CancellationToken.None);
                    this._downloadHandler.SetUp(Path.GetDirectoryName(this._filePath));
                    this._downloadResult = this._downloadHandler.DoDownload(this._url, this._filePath, null, true);

                    if (!this._downloadResult.ShouldRetry())
                    {
                        LogWrapper.Logger.Warn($"DownloadHelper DownloadWorkerStart, Download is interrupted with result {this._downloadResult} and ended without retry.");
                        break;
                    }
                    else
                    {
                        // Linear backoff: with the default 20000 ms and three attempts the waits
                        // are 20 s, 40 s and 60 s, and a wait also follows the final failed
                        // attempt.
                        Thread.Sleep(this.RETRY_INTERVAL * (currentRetryCount + 1));
                        LogWrapper.Logger.Warn($"DownloadHelper DownloadWorkerStart, Download is interrupted with result {this._downloadResult} and will be retried furthermore, current retry count is {currentRetryCount + 1} of {MAX_RETRY_COUNT}.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn($"DownloadHelper DownloadWorkerStart exception, message is {ex}.");
                // An exception ends all attempts, even though UNKNOWN would otherwise be
                // retryable.
                this._downloadResult = DownloadResult.UNKNOWN;
                this._downloadHandler?.StopDownload();
            }
        }

        private void DownloadWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            LogWrapper.Logger.Info($"DownloadHelper DownloadWorkerCompleted, download result is {this._downloadResult}");

            // Partial data is kept only for a complete download; every other result, including
            // UNKNOWN, drops the temp file.
            if (DownloadResult.COMPLETE != this._downloadResult)
            {
                this._downloadHandler?.DeleteTempFile();
            }

            this._downloadHandler?.DeleteTrackerFile();

            this._completeCallback?.Invoke(new NotificationEventData { State = this._downloadResult, Guid = this._guid });
        }
    }

    public static class DownloadResultExtension
    {
        public static bool ShouldRetry(this DownloadResult downloadResult)
        {
            // These five results are final; any other value, including UNKNOWN, makes the worker
            // loop try again.
            if (DownloadResult.COMPLETE == downloadResult ||
                DownloadResult.CANCELED == downloadResult ||
                DownloadResult.SECURE_TOKEN_EXPIRED == downloadResult ||
                DownloadResult.INSUFFICIENT_DISK_SPACE == downloadResult ||
                DownloadResult.FILE_NOT_FOUND == downloadResult)
            {
                return false;
            }

            return true;
        }
    }
}
