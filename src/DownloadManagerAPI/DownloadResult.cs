/*
 * Members without explicit values take 0 through 12 in declaration order, so NONE is 0 and the
 * default value, while UNKNOWN is pinned at 99, leaving 13 through 98 unnamed.
 */
namespace Calnevel.Downloader.Business.DownloadManagerAPI
{
    public enum DownloadResult
    {
        NONE,
        COMPLETE,
        CANCELED,
        TIMED_OUT_OR_FAIL,
        NEED_RESTART_RESUME,
        NO_CONNECTION_TO_SERVER_OR_INTERNET_DOWN,
        INSUFFICIENT_DISK_SPACE,
        CONTENT_CORRUPTED,
        SECURE_TOKEN_EXPIRED,
        FILE_NOT_FOUND,
        SERVER_DOWN,
        FILE_COPY_ERROR,
        COMPLETEWITHOUTSTART,
        UNKNOWN = 99
    }
}
