namespace Calnevel.Downloader.Business.DownloadManagerAPI
{
    // Delegates & events
    public delegate void NotificationEventHandler(NotificationEventData data);
}
