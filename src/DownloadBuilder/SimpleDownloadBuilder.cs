/*
 * Creates SimpleDownload objects that share the request builder and download checker given to the
 * constructor. Each Build call's URL, buffer size, offset, read limit and chunk handler key are
 * passed straight through to the new download.
 */
using System;

using Calnevel.Downloader.Business.Contract;

namespace Calnevel.Downloader.Business.DownloadBuilder
{

    using Download;



    /// <summary>
    ///     Builder class for SimpleDownload objects.
    /// </summary>
    public class SimpleDownloadBuilder : IDownloadBuilder
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="SimpleDownloadBuilder" /> class.
        /// </summary>
        /// <param name="requestBuilder">Request builder.</param>
        /// <param name="downloadChecker">Download checker.</param>
        /// <exception cref="System.ArgumentNullException">
        ///     <paramref name="requestBuilder" /> is <see langword="null" />.
        ///     <paramref name="downloadChecker" />
        ///     is
        ///     <see langword="null" />.
        /// </exception>
        public SimpleDownloadBuilder(IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker)
        {
            // Both dependencies are checked once here, so Build can pass them on without checking
            // them again.
            if (requestBuilder == null)
            {
                throw new ArgumentNullException(nameof(requestBuilder));
            }

            if (downloadChecker == null)
            {
                throw new ArgumentNullException(nameof(downloadChecker));
            }

            this._requestBuilder = requestBuilder;
            this._downloadChecker = downloadChecker;
        }

        /// <summary>
        ///     Assembles a new object of the type <see cref="IDownload" />.
        /// </summary>
        /// <param name="url">URL to the file.</param>
        /// <param name="bufferSize">Size of the buffer.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="maxReadBytes">Max read bytes.</param>
        /// <returns>
        ///     The download object.
        /// </returns>
        public IDownload Build(Uri url, int bufferSize, long offset, long maxReadBytes,string chunkHandlerKey)
        {

            // A new SimpleDownload is created on every call, and Build does not check its own
            // arguments here.
            return
                new SimpleDownload(
                    url, bufferSize, offset, maxReadBytes, this._requestBuilder, this._downloadChecker, chunkHandlerKey);
        }

        /// <summary>
        /// Readonly and set only in the constructor, so every download this builder creates
        /// receives the same two instances.
        /// </summary>
        private readonly IWebRequestBuilder _requestBuilder;
        private readonly IDownloadChecker _downloadChecker;
    }
}
