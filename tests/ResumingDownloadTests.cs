/*
 * Tests how ResumingDownload, built through ResumingDownloadBuilder over a SimpleDownloadBuilder,
 * replaces a failed child download. In one test a listener throws on the second block, so a new
 * child must pick up exactly at that block. In the other, every attempt fails until the attempt
 * limit is used up. Run is the shared driver that SimpleDownloadTests also uses.
 */
using System;
using System.IO;
using System.Threading;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.Download;
using Calnevel.Downloader.Business.DownloadBuilder;
using Calnevel.Downloader.Business.Utils;
using Xunit;

namespace Calnevel.Downloader.Business.Tests
{
    public class ResumingDownloadTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so each test gets
        /// and closes its own server.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
        }

        private static ResumingDownload NewResumingDownload(string url, long offset, long length)
        {
            var requestBuilder = new SimpleWebRequestBuilder();
            var checker = new DownloadChecker();
            var builder = new ResumingDownloadBuilder(requestBuilder, checker, new SimpleDownloadBuilder(requestBuilder, checker));
            return (ResumingDownload)builder.Build(new Uri(url), 8192, offset, length, "resuming test");
        }

        /// <summary>Runs the download and returns the bytes it reported, placed at their offsets.</summary>
        public static byte[] Run(IDownload download, int size, out DownloadState state)
        {
            var received = new byte[size];
            var finished = new ManualResetEventSlim();
            // Each block is copied to its reported offset, which is a position in the whole file,
            // not in the range.
            download.DataReceived += args => Array.Copy(args.Data, 0, received, args.Offset, args.Count);
            download.DownloadCompleted += args => finished.Set();
            download.DownloadCancelled += args => finished.Set();
            download.Start();
            // Both completion and cancellation release the wait, so the returned state tells which
            // one ended the run.
            Assert.True(finished.Wait(30000));
            state = download.State;
            return received;
        }

        [Fact]
        public void NewChildContinuesFromTheFirstBlockNotTakenAfterTheCancelledOne()
        {
            byte[] data = TestServer.MakeBytes(200000);
            var download = NewResumingDownload(_server.Add("/cut.bin", data), 50000, 100000);
            long firstBlock = 0;
            // A listener that fails on the second block (as DownloadToFileSaver rethrows a failed
            // write) cancels the child; that block was not taken, so the next child asks for it again.
            download.DataReceived += args =>
            {
                if (firstBlock == 0) firstBlock = args.Count;
                else if (args.Offset == 50000 + firstBlock && _server.BoundedRanges.Count == 1) throw new IOException("write failed");
            };

            byte[] received = Run(download, data.Length, out DownloadState state);

            Assert.Equal(DownloadState.Completed, state);
            // SumOfBytesRead stays at 100000, so the block that was not taken is counted once, not
            // twice.
            Assert.Equal(100000, download.SumOfBytesRead);
            Assert.Equal(new ArraySegment<byte>(data, 50000, 100000), new ArraySegment<byte>(received, 50000, 100000));
            // If the first block held 8192 bytes, the two requests start at 50000 and 58192.
            Assert.Equal(new[] { 50000L, 50000 + firstBlock }, Array.ConvertAll(_server.BoundedRanges.ToArray(), range => range.Item1));
        }

        [Fact]
        public void GivesUpAfterTheLastAttemptAndDropsItsChild()
        {
            string url = _server.Add("/down.bin", TestServer.MakeBytes(20000));
            // Each of the MaxChildAttempts requests gets a 503, so no attempt can succeed.
            _server.FailFirst["/down.bin"] = ResumingDownload.MaxChildAttempts;
            var download = NewResumingDownload(url, 0, 20000);

            Run(download, 20000, out DownloadState state);

            Assert.Equal(DownloadState.Cancelled, state);
            Assert.Null(download.GetSimpleDownload());
            Assert.True(download.hasAttemptedToHaveAChild);
            // There is one request per attempt, and after the last failure no further child is
            // started.
            Assert.Equal(ResumingDownload.MaxChildAttempts, _server.Requests["/down.bin"]);
        }
    }
}
