/*
 * Creates the ResumingDownload children of a MultiPartDownload, each running SimpleDownloads made
 * by the SimpleDownloadBuilder given to the constructor.
 */
using System;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Download;

namespace Calnevel.Downloader.Business.DownloadBuilder
{
    public class ResumingDownloadBuilder : IDownloadBuilder
    {
        private readonly IWebRequestBuilder _requestBuilder;
        private readonly IDownloadChecker _downloadChecker;
        /// <summary>
        /// Handed to every ResumingDownload made here, which uses it to build each SimpleDownload
        /// child, including the children that restart a range after a cancel.
        /// </summary>
        private readonly SimpleDownloadBuilder _downloadBuilder;

        public ResumingDownloadBuilder(IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker, SimpleDownloadBuilder downloadBuilder)
        {
            _requestBuilder = requestBuilder;
            _downloadChecker = downloadChecker;
            _downloadBuilder = downloadBuilder;
        }

        /// <summary>
        /// Each call returns a new ResumingDownload that shares this builder's request builder,
        /// checker and SimpleDownloadBuilder. The offset and maxReadBytes fix the range it owns,
        /// and its SumOfBytesRead starts at zero.
        /// </summary>
        public IDownload Build(Uri url, int bufferSize, long offset, long maxReadBytes, string debugKey)
        {
            return new ResumingDownload(url, bufferSize, offset, maxReadBytes, _requestBuilder, _downloadChecker, _downloadBuilder, debugKey);
        }
    }
}
