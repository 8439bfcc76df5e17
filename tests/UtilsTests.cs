/*
 * Unit tests for the utility classes. They cover DownloadChecker against a local TestServer,
 * DownloadRangeHelper's range arithmetic with inclusive ends, HashHelper carrying a SHA-256 state
 * across BinaryFormatter serialization and cloning, and the sliding window of connection errors in
 * RuntimeTrackingSingleton. Only the checker test uses the network. The window test relies on its
 * one-second sleeps and on tests not running in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Threading;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Observer;
using Calnevel.Downloader.Business.Utils;
using Xunit;

namespace Calnevel.Downloader.Business.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CheckerReadsSizeAndRangeSupport()
        {
            using (var server = new TestServer())
            {
                string url = server.Add("/check.bin", new byte[50000]);
                var checker = new DownloadChecker();
                var requestBuilder = new SimpleWebRequestBuilder();

                var ranged = checker.CheckDownload(new Uri(url), requestBuilder);
                Assert.True(ranged.Success && ranged.SupportsResume);
                Assert.Equal(50000, ranged.Size);
                Assert.Equal(206, ranged.StatusCode);
                Assert.Equal(50000, checker.CheckDownloadDebug(new Uri(url), requestBuilder).Size);

                // Without range support, the check reports no resume, status 200 and a size of
                // 50001, and the test pins these values as they are.
                server.SupportsRanges = false;
                var whole = checker.CheckDownload(new Uri(url), requestBuilder);
                Assert.False(whole.SupportsResume);
                Assert.Equal(50001, whole.Size);
                Assert.Equal(200, whole.StatusCode);

                // A 404 comes back as a thrown WebException carrying the response, not as an
                // unsuccessful result.
                var notFound = Assert.Throws<WebException>(() => checker.CheckDownload(new Uri(server.BaseUrl + "/none"), requestBuilder));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)notFound.Response).StatusCode);
            }
        }

        [Fact]
        public void RangeArithmeticUsesInclusiveEnds()
        {
            var helper = new DownloadRangeHelper();
            var full = new DownloadRange(0, 100);

            // (0, 10) covers bytes 0–9 and (9, 12) covers 9–20, so they share byte 9. (10, 11)
            // starts at byte 10 and does not overlap (0, 10).
            Assert.True(helper.RangesCollide(new DownloadRange(0, 10), new DownloadRange(9, 12)));
            Assert.False(helper.RangesCollide(new DownloadRange(0, 10), new DownloadRange(10, 11)));
            Assert.False(helper.RangesCollide(full, null));

            // Cutting 20–49 out of 0–99 leaves 0–19 and 50–99. A range wholly inside the cut
            // leaves nothing, and a cut that misses (100–104) returns the very same instance.
            var middleCut = helper.RangeDifference(full, new DownloadRange(20, 30));
            Assert.Equal(new[] { "0-19", "50-99" }, middleCut.Select(r => r.Start + "-" + r.End));
            Assert.Empty(helper.RangeDifference(new DownloadRange(10, 5), full));
            Assert.Same(full, helper.RangeDifference(full, new DownloadRange(100, 5)).Single());
            Assert.Equal("80-99", helper.RangeDifference(full, new DownloadRange(0, 80)).Single() is var tail ? tail.Start + "-" + tail.End : null);
        }

        [Fact]
        public void HashResumedAfterSerializationMatchesOnePass()
        {
            byte[] data = TestServer.MakeBytes(300001);
            var helper = new HashHelper();
            // The split at 100003 falls 35 bytes into a 64-byte SHA-256 block, so the resumed hash
            // must carry a partial block across serialization.
            helper.AddBytes(data.Take(100003).ToArray());
            helper.PrepareHashObjectForSerialization();

            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, helper);
            stream.Position = 0;
            var resumed = (HashHelper)formatter.Deserialize(stream);
            resumed.AddBytes(data.Skip(100003).ToArray());
            resumed.FinalizeHashBytes();

            string expected = string.Concat(SHA256.Create().ComputeHash(data).Select(b => b.ToString("x2")));
            Assert.Equal(expected, resumed.GetSha256String());
            // totalBytesAdded counts both halves: 100003 + 199998 = 300001.
            Assert.Equal(data.Length, resumed.totalBytesAdded);

            // A clone of a live helper goes on from the same state, and so does the helper itself.
            var live = new HashHelper();
            live.AddBytes(data.Take(100003).ToArray());
            var clone = live.Clone();
            // Both finish with the one-pass digest, so adding bytes to one does not change the
            // other's state.
            foreach (var copy in new[] { live, clone })
            {
                copy.AddBytes(data.Skip(100003).ToArray());
                copy.FinalizeHashBytes();
                Assert.Equal(expected, copy.GetSha256String());
            }
        }

        [Fact]
        public void ConnectionErrorsCountOnlyInsideTheWindow()
        {
            var tracking = RuntimeTrackingSingleton.Instance;
            // The sleep lets errors from earlier tests age out of the one-second window first.
            Thread.Sleep(1100);
            Assert.False(tracking.MoreThanMaxConnectionErrorsInXSeconds(0, 1));
            tracking.RegisterConnectionError();

            Assert.True(tracking.MoreThanMaxConnectionErrorsInXSeconds(0, 1));
            Thread.Sleep(1100);
            Assert.False(tracking.MoreThanMaxConnectionErrorsInXSeconds(0, 1));

            // The newest errors are kept, so a new burst counts after many old ones.
            for (int i = 0; i < 12; i++) tracking.RegisterConnectionError();
            Thread.Sleep(1100);
            tracking.RegisterConnectionError();
            tracking.RegisterConnectionError();
            // The 12 older errors are now more than a second old, and the 2 new ones exceed the
            // maximum of 1.
            Assert.True(tracking.MoreThanMaxConnectionErrorsInXSeconds(1, 1));
        }
    }
}
