namespace Calnevel.Downloader.Business.Contract.Enums
{
    /// <summary>
    /// Completed ends a single range; Done ends a whole multi-part download.
    /// </summary>
    public enum DownloadState
    {
        Initialized,
        Running,
        Stopped,
        Completed,
        Cancelled,
        Done
    }
}
