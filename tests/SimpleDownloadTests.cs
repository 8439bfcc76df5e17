/*
 * Tests the download that SimpleDownloadBuilder builds, using a 20000-byte file on a server
 * created for each test. Runs go through ResumingDownloadTests.Run. The checks cover the bytes
 * reported, the fallback when the server ignores Range, a 503 ending in cancellation with a
 * registered connection error, and per-key counting of the server's X-Cache value by the telemetry
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.DownloadBuilder;
using Calnevel.Downloader.Business.Observer;
using Calnevel.Downloader.Business.Utils;
using Xunit;

namespace Calnevel.Downloader.Business.Tests
{
    public class SimpleDownloadTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly byte[] _data = TestServer.MakeBytes(20000);
        private readonly string _url;

        public SimpleDownloadTests()
        {
            _url = _server.Add("/data.bin", _data);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private static IDownload NewSimpleDownload(string url, long offset, long length, string key = "simple test")
        {
            var requestBuilder = new SimpleWebRequestBuilder();
            return new SimpleDownloadBuilder(requestBuilder, new DownloadChecker()).Build(new Uri(url), 4096, offset, length, key);
        }

        [Fact]
        public void DownloadsItsRangeOnly()
        {
            byte[] received = ResumingDownloadTests.Run(NewSimpleDownload(_url, 1000, 5000), _data.Length, out DownloadState state);

            Assert.Equal(DownloadState.Completed, state);
            Assert.Equal(new ArraySegment<byte>(_data, 1000, 5000), new ArraySegment<byte>(received, 1000, 5000));
            // Nothing past the range is reported: bytes 6000 to 19999 stay zero.
            Assert.All(new ArraySegment<byte>(received, 6000, 14000), b => Assert.Equal(0, b));
        }

        [Fact]
        public void WithoutRangesDataStartsAtZeroAndIsCutToTheLength()
        {
            // The server now answers 200 with the whole body and ignores Range.
            _server.SupportsRanges = false;

            byte[] received = ResumingDownloadTests.Run(NewSimpleDownload(_url, 1000, 5000), _data.Length, out DownloadState state);

            Assert.Equal(DownloadState.Completed, state);
            // The 5000 bytes reported are the file's first 5000, placed at offset 0 rather than at
            // the requested 1000, and nothing is reported past them.
            Assert.Equal(new ArraySegment<byte>(_data, 0, 5000), new ArraySegment<byte>(received, 0, 5000));
            Assert.All(new ArraySegment<byte>(received, 5000, 15000), b => Assert.Equal(0, b));
        }

        [Fact]
        public void ErrorStatusCancelsAndCountsAConnectionError()
        {
            // Sleeping past one second lets connection errors from earlier tests leave the
            // one-second window checked at the end. The assembly runs tests one at a time.
            Thread.Sleep(1100);
            _server.FailFirst["/data.bin"] = 1;
            var download = NewSimpleDownload(_url, 0, 5000);
            Exception cancelledWith = null;
            download.DownloadCancelled += args => cancelledWith = args.Exception;

            ResumingDownloadTests.Run(download, _data.Length, out DownloadState state);

            Assert.Equal(DownloadState.Cancelled, state);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, ((HttpWebResponse)Assert.IsType<WebException>(cancelledWith).Response).StatusCode);
            // With a maximum of 0 and a window of 1 second, the single error from the 503 is
            // enough to report true.
            Assert.True(RuntimeTrackingSingleton.Instance.MoreThanMaxConnectionErrorsInXSeconds(0, 1));
        }

        [Fact]
        public void CacheResponsesAreCountedPerKey()
        {
            // A fresh key keeps counts from other runs out of this test's totals.
            string key = Guid.NewGuid().ToString();
            ResumingDownloadTests.Run(NewSimpleDownload(_url, 0, 100, key), _data.Length, out _);
            ResumingDownloadTests.Run(NewSimpleDownload(_url, 0, 100, key), _data.Length, out _);
            _server.XCache = "TCP_MISS from test";
            ResumingDownloadTests.Run(NewSimpleDownload(_url, 0, 100, key), _data.Length, out _);

            var counts = AkamaiPragmaTelemetrySingleton.Instance.GetObservedAkamaiCodes(key);
            Assert.Equal(new Dictionary<AkamaiCacheResponse, long> { [AkamaiCacheResponse.TCP_HIT] = 2, [AkamaiCacheResponse.TCP_MISS] = 1 }, counts);
            // Two hits out of three answers give 200/3, about 66.666667 percent, compared to six
            // decimal places.
            Assert.Equal(200.0 / 3, AkamaiPragmaTelemetrySingleton.Instance.GetObservedAkamaiCodePercentagesStrings(key)["TCP_HIT"], 6);
            Assert.Empty(AkamaiPragmaTelemetrySingleton.Instance.GetObservedAkamaiCodes("no such key"));
        }
    }
}
