/*
 * Base event data for every download event; it holds only the download that raised it.
 */
using System;

namespace Calnevel.Downloader.Business.Contract.Events
{
    public class DownloadEventArgs : EventArgs
    {
        public DownloadEventArgs(IDownload download)
        {
            Download = download;
        }

        public IDownload Download { get; }
    }
}
