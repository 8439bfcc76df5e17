/*
 * Checks how DownloadToFileSaver turns a MultiPartDownload's data events into per-part files. A
 * finished part i ends up in target + "." + i + ".done", while an unfinished part is read from
 * target + "." + i. The first test runs a real download, then probes how the saver picks a resume
 * point from a part file's length. The second test calls the private data handler directly to pin
 * down a block that runs past the end of a part.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Events;
using Calnevel.Downloader.Business.Observer;
using Xunit;

namespace Calnevel.Downloader.Business.Tests
{
    public class DownloadToFileSaverTests : DownloadFolderTest
    {

        [Fact]
        public void WritesEachRangeToItsDonePartAndFindsWhereExistingPartsEnd()
        {
            byte[] data = TestServer.MakeBytes(300000);
            string target = Path.Combine(_directory, "parts.bin");
            RuntimeTrackingSingleton.Instance.FullDownloadFileName = target;
            var download = MultiPartDownloadTests.NewMultiPartDownload(_server.Add("/parts.bin", data), target);
            var completed = new ManualResetEventSlim();
            download.DownloadCompleted += args => completed.Set();
            var saver = new DownloadToFileSaver(target);
            saver.Attach(download);

            download.Start();

            Assert.True(completed.Wait(30000));
            var ranges = download.GetPartialFilesRanges();
            // Reading the .done files in range order and joining them must give back the served
            // bytes, so no part may overlap another or leave a gap.
            byte[] joined = ranges.Select((range, i) => File.ReadAllBytes(target + "." + i + ".done")).SelectMany(part => part).ToArray();
            Assert.Equal(ranges.Select(range => range.Length), ranges.Select((range, i) => new FileInfo(target + "." + i + ".done").Length));
            Assert.Equal(data, joined);

            File.WriteAllBytes(target + ".3", new byte[100]);
            long partOffset = 0, resumeAt = 0;
            string partFile = null;
            // An offset 500 bytes into part 3, with only 100 bytes in target.3, yields a resume
            // point of 100. Once the part file holds 1000 bytes, the same offset yields 500, so
            // the smaller of the two wins in both cases.
            saver.GetModifiedRangeAndFileNameIfNeeded(ranges[3].Start + 500, ref partOffset, ref resumeAt, ref partFile);
            Assert.Equal(500, partOffset);
            Assert.Equal(100, resumeAt);
            Assert.Equal(target + ".3", partFile);
            File.WriteAllBytes(target + ".3", new byte[1000]);
            saver.GetModifiedRangeAndFileNameIfNeeded(ranges[3].Start + 500, ref partOffset, ref resumeAt, ref partFile);
            Assert.Equal(500, resumeAt);
            saver.GetModifiedRangeAndFileNameIfNeeded(ranges[4].Start, ref partOffset, ref resumeAt, ref partFile);
            Assert.Equal(0, resumeAt);

            Assert.Throws<ArgumentException>(() => new DownloadToFileSaver(""));
        }

        [Fact]
        public void PartFinishedByAnOverrunningBlockIsRecordedAsDone()
        {
            string target = Path.Combine(_directory, "overrun.bin");
            RuntimeTrackingSingleton.Instance.FullDownloadFileName = target;
            var download = MultiPartDownloadTests.NewMultiPartDownload(_server.BaseUrl + "/overrun.bin", target);
            // Twenty 1000-byte ranges, part i covering i*1000 to i*1000+999, are written over the
            // collection's ranges before the saver attaches.
            Enumerable.Range(0, 20).Select(i => new DownloadRange(i * 1000, 1000)).ToArray().CopyTo(download.RsColl.PartialFilesRanges, 0);
            download.RsColl.GetFileIndexesMovedToDone(); // the one scan of the disk that a running download makes
            var saver = new DownloadToFileSaver(target);
            saver.Attach(download);
            // The handler is non-public, so it is reached through reflection and called directly,
            // with no network traffic.
            var receive = typeof(DownloadToFileSaver).GetMethod("DownloadDataReceived", BindingFlags.NonPublic | BindingFlags.Instance);
            byte[] block = TestServer.MakeBytes(1200);

            // The 1200-byte block covers all of part 0 (bytes 0–999) and spills 200 bytes into
            // part 1.
            receive.Invoke(saver, new object[] { new DownloadDataReceivedEventArgs(download, block, 0, 1200) });
            // The part's last block arrives once more, as after a resume.
            receive.Invoke(saver, new object[] { new DownloadDataReceivedEventArgs(download, block, 800, 200) });

            // Part 0 must hold just its own 1000 bytes, and the replayed tail (bytes 800–999) must
            // not bring back a .0 file beside the .done file.
            Assert.Equal(block.Take(1000), File.ReadAllBytes(target + ".0.done"));
            Assert.False(File.Exists(target + ".0"));
        }
    }
}
