/*
 * Defines the payload a NotificationEventHandler receives: the download's state as a
 * DownloadResult, plus its progress, speed, total and downloaded sizes, remaining time and a Guid.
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

	public enum DownloadResult
	{
		NONE = 0,
		COMPLETE = 1,
		CANCELED = 2,
		TIMED_OUT_OR_FAIL = 3,
		NEED_RESTART_RESUME = 4,
		NO_CONNECTION_TO_SERVER_OR_INTERNET_DOWN = 5,
		INSUFFICIENT_DISK_SPACE = 6,
		CONTENT_CORRUPTED = 7,
		SECURE_TOKEN_EXPIRED = 8,
		FILE_NOT_FOUND = 9,
		SERVER_DOWN = 10,
		FILE_COPY_ERROR = 11,
		COMPLETEWITHOUTSTART = 12,
        /// <summary>
        /// Each member's number is set explicitly, so reordering members keeps the numbers the
        /// same; UNKNOWN stands apart at 99, and 13 to 98 are unassigned.
        /// </summary>
        UNKNOWN = 99
    }

    public delegate void NotificationEventHandler(NotificationEventData data);
}
