using System;
using System.Net;

namespace Calnevel.Downloader.Business.Contract
{
    /// <summary>
    /// Probes the size of a remote file and whether its server serves byte ranges.
    /// </summary>
    public interface IDownloadChecker
    {
        DownloadCheckResult CheckDownload(WebResponse response);

        DownloadCheckResult CheckDownload(Uri url, IWebRequestBuilder requestBuilder);

        DownloadCheckResult CheckDownloadDebug(Uri url, IWebRequestBuilder requestBuilder);
    }
}
