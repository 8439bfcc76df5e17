/*
 * Exercises MultiPartDownload, both directly and through IndividualDownloadHandler, against the
 * test server's request counts and range log. The resume test stops a slowed download partway,
 * edits its .tracker file, and checks that a second run completes the file while asking only for
 * bytes still listed as to do. The other tests cover ranges given up front, a server without Range
 * support, and a file too small for the check. NewMultiPartDownload is shared with
 * DownloadToFileSaverTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Exceptions;
using Calnevel.Downloader.Business.Download;
using Calnevel.Downloader.Business.DownloadBuilder;
using Calnevel.Downloader.Business.DownloadManagerAPI;
using Calnevel.Downloader.Business.Utils;
using Xunit;

namespace Calnevel.Downloader.Business.Tests
{
    public class MultiPartDownloadTests : DownloadFolderTest
    {

        [Fact]
        public async Task StoppedDownloadResumesFromItsTrackerFileToTheSameBytes()
        {
            byte[] data = TestServer.MakeBytes(2000000);
            string url = _server.Add("/big.bin", data);
            string target = Path.Combine(_directory, "big.bin");
            // The 2,000,000-byte body is about 123 blocks of 16384 bytes, so the slowdown keeps
            // the run going long enough to stop it between the first finished part and the last.
            _server.DelayPerBlockMs = 100;

            var first = new IndividualDownloadHandler(CancellationToken.None);
            var firstRun = Task.Run(() => first.DoDownload(url, target));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(target + ".tracker") && Directory.GetFiles(_directory, "*.done").Length > 0, 30000));
            first.StopDownload();
            Assert.Equal(DownloadResult.CANCELED, await firstRun);

            var saved = MultiPartDownload.GetStatusCollectionFromTrackerFile(target + ".tracker");
            Assert.NotEmpty(saved.GetFileIndexesMovedToDone());
            Assert.InRange(saved.ToDoRanges.Sum(range => range.Length), 1, data.Length - 1);
            // More than one distinct start in the server's range log shows the parts were fetched
            // as separate ranged requests.
            Assert.True(_server.BoundedRanges.Select(range => range.Item1).Distinct().Count() > 1);

            // The tracker may lag behind a part that a block in flight finished while stopping.
            int donePart = saved.GetFileIndexesMovedToDone().First();
            var doneRange = saved.PartialFilesRanges[donePart];
            // Drop every to-do range lying inside the done part, then list its tail from Start +
            // 1000 as to do again. For a part at Start 0 with Length 500000, this adds the range
            // 1000 to 499999.
            saved.ToDoRanges.RemoveAll(left => doneRange.Start <= left.Start && left.End <= doneRange.End);
            saved.ToDoRanges.Add(new DownloadRange(doneRange.Start + 1000, doneRange.Length - 1000));
            // The edited collection is written over the old tracker with BinaryFormatter, and the
            // second run starts from it.
            using (var tracker = File.Create(target + ".tracker")) new BinaryFormatter().Serialize(tracker, saved);

            // Empty the range log so the final checks see only the resumed run's requests.
            while (_server.BoundedRanges.TryDequeue(out _)) { }
            _server.DelayPerBlockMs = 0;
            var second = new IndividualDownloadHandler(CancellationToken.None);
            Assert.Equal(DownloadResult.COMPLETE, second.DoDownload(url, target));

            Assert.Equal(data, File.ReadAllBytes(target));
            // The resumed run asks only for bytes that the tracker file still had to do.
            Assert.NotEmpty(_server.BoundedRanges);
            // Each requested start must fall inside a saved to-do range, with ends inclusive.
            Assert.All(_server.BoundedRanges, asked => Assert.Contains(saved.ToDoRanges, left => left.Start <= asked.Item1 && asked.Item1 <= left.End));
        }

        /// <summary>Builds a MultiPartDownload the way IndividualDownloadHandler joins it.</summary>
        public static MultiPartDownload NewMultiPartDownload(string url, string target, int parts = 4, List<DownloadRange> toDoRanges = null)
        {
            var requestBuilder = new SimpleWebRequestBuilder();
            var checker = new DownloadChecker();
            var builder = new ResumingDownloadBuilder(requestBuilder, checker, new SimpleDownloadBuilder(requestBuilder, checker));
            return new MultiPartDownload(new Uri(url), 65536, parts, builder, requestBuilder, checker,
                new FileInfo(target + ".tracker"), Path.GetDirectoryName(target), target, toDoRanges);
        }

        [Fact]
        public void GivenRangesWithoutTrackerAreFetchedAndCompleteOnceThoughAListenerThrows()
        {
            byte[] data = TestServer.MakeBytes(300000);
            // The only to-do range is bytes 100000 to 149999 of the 300000, and no tracker file
            // exists for this target.
            var download = NewMultiPartDownload(_server.Add("/given.bin", data), Path.Combine(_directory, "given.bin"), 4, new List<DownloadRange> { new DownloadRange(100000, 50000) });
            var received = new byte[data.Length];
            int completions = 0;
            download.DataReceived += args => Array.Copy(args.Data, 0, received, args.Offset, args.Count);
            // The counter is subscribed before the throwing listener, so each raise is counted
            // before the exception. The test expects that exception not to cause a second
            // completion.
            download.DownloadCompleted += args => Interlocked.Increment(ref completions);
            download.DownloadCompleted += args => throw new InvalidOperationException("listener fault");

            download.Start();

            Assert.True(SpinWait.SpinUntil(() => completions > 0, 30000));
            // The half-second pause gives a repeated completion time to show up before the count
            // is checked.
            Thread.Sleep(500);
            Assert.Equal(1, completions);
            Assert.Equal(new ArraySegment<byte>(data, 100000, 50000), new ArraySegment<byte>(received, 100000, 50000));
            Assert.All(_server.BoundedRanges, asked => Assert.InRange(asked.Item1, 100000, 149999));
        }

        [Fact]
        public void ServerWithoutRangesStartsOneChunk()
        {
            _server.SupportsRanges = false;
            // At 200 ms per 16384-byte block, the 2,000,000-byte body takes about 123 blocks,
            // roughly 25 seconds, so the chunk is still active when checked after about a second.
            _server.DelayPerBlockMs = 200;
            string target = Path.Combine(_directory, "whole.bin");
            var download = NewMultiPartDownload(_server.Add("/whole.bin", TestServer.MakeBytes(2000000)), target);
            var started = new ManualResetEventSlim();
            download.DownloadStarted += args => started.Set();

            download.Start();

            Assert.True(started.Wait(10000));
            Thread.Sleep(1000);
            Assert.False(download.RemoteHostSupportsResume());
            Assert.Equal(1, download.GetActiveChunks());
            Assert.Equal(2, _server.Requests["/whole.bin"]); // the check and the one chunk
            download.Stop();
        }

        [Fact]
        public void FileTooSmallForTheCheckCancelsAfterRetries()
        {
            var download = NewMultiPartDownload(_server.Add("/small.bin", TestServer.MakeBytes(5000)), Path.Combine(_directory, "small.bin"));
            Exception cancelledWith = null;
            var cancelled = new ManualResetEventSlim();
            download.DownloadCancelled += args => { cancelledWith = args.Exception; cancelled.Set(); };

            download.Start();

            Assert.True(cancelled.Wait(TimeSpan.FromSeconds(90)));
            Assert.IsType<DownloadCheckNotSuccessfulException>(cancelledWith);
            // 21 checks, each followed by a second check from offset 0.
            Assert.Equal(42, _server.Requests["/small.bin"]);
        }
    }
}
