/*
 * Creates SimpleDownload instances on request and gives every one of them the same request builder
 * and download checker. Both are supplied to the constructor, and both are required.
 */
using System;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Download;

namespace Calnevel.Downloader.Business.DownloadBuilder {
  public class SimpleDownloadBuilder: IDownloadBuilder {
    private readonly IWebRequestBuilder _requestBuilder;
    private readonly IDownloadChecker _downloadChecker;


    public SimpleDownloadBuilder(
      IWebRequestBuilder requestBuilder,
      IDownloadChecker downloadChecker) {
      if ( requestBuilder == null ) {
        throw new ArgumentNullException( "requestBuilder" );
      }

      if ( downloadChecker == null ) {
        throw new ArgumentNullException( "downloadChecker" );
      }

      _requestBuilder = requestBuilder;
      _downloadChecker = downloadChecker;
    }

    /// <summary>
    /// Passes every argument through unchanged. The url, buffer size, offset and byte limit are not
    /// checked here.
    /// </summary>
    public IDownload Build(Uri url, int bufferSize, long offset, long maxReadBytes, string chunkHandlerKey) {
      return new SimpleDownload( url, bufferSize, offset, maxReadBytes, _requestBuilder, _downloadChecker, chunkHandlerKey );
    }
  }
}
