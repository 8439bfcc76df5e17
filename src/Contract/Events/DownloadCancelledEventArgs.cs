/*
 * Event data for a cancelled download, holding the exception that ended it beside the download.
 */
using System;

namespace Calnevel.Downloader.Business.Contract.Events
{
    public class DownloadCancelledEventArgs : DownloadEventArgs
    {
        public DownloadCancelledEventArgs(IDownload download, Exception exception) : base(download)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
