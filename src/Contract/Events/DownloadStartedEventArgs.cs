namespace Calnevel.Downloader.Business.Contract.Events
{
    public class DownloadStartedEventArgs : DownloadEventArgs
    {
        /// <param name="offset">The file position the download starts from, or for a multi-part
        /// download the bytes already done.</param>
        public DownloadStartedEventArgs(IDownload download, DownloadCheckResult checkResult, long offset) : base(download)
        {
            CheckResult = checkResult;
            Offset = offset;
        }

        public DownloadCheckResult CheckResult { get; }

        public long Offset { get; }
    }
}
