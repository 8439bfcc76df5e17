using System;

namespace Calnevel.Downloader.Business.Contract
{
    /// <summary>
    /// Makes the download of one range of a file.
    /// </summary>
    public interface IDownloadBuilder
    {
        IDownload Build(Uri url, int bufferSize, long offset, long maxReadBytes, string debugKey);
    }
}
