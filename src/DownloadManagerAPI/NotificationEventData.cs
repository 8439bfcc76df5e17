/*
 * Plain settable container with no validation: an unset State reads as NONE, while Progress,
 * Speed, TotalSize and DownloadSize read as zero and RemainingTime as TimeSpan.Zero.
 */
using System;

namespace Calnevel.Downloader.Business.DownloadManagerAPI
{
    public class NotificationEventData
    {
        public DownloadResult State { get; set; }

        public float Progress { get; set; }

        public int Speed { get; set; }

        public long TotalSize { get; set; }

        public long DownloadSize { get; set; }
        
        public TimeSpan RemainingTime { get; set; }

        public Guid Guid { get; set; }
    }
}
