/*
 * Runs DownloadHelper against the test server and folder that DownloadFolderTest supplies. It
 * checks what the single completion callback reports and what the run leaves on disk. The private
 * Download method ties the callback to a wait handle, starts the helper and returns the callback's
 * data, so each test reads like a synchronous call.
 */
using System;
using System.IO;
using System.Threading;
using Calnevel.Downloader.Business.DownloadManagerAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnevel.Downloader.Business.Tests
{
    public class DownloadHelperTests : DownloadFolderTest
    {

        private NotificationEventData Download(string url, string filePath, Guid guid)
        {
            NotificationEventData received = null;
            var done = new ManualResetEventSlim();
            var helper = new DownloadHelper(3, 10);
            helper.SetDownloadCallback(data => { received = data; done.Set(); });
            helper.Start(url, filePath, guid);
            // Two minutes bounds the wait, so a callback that never comes fails the test instead
            // of hanging it.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)));
            return received;
        }

        [Fact]
        public void StartDownloadsTheFileAndCallsBackComplete()
        {
            byte[] data = TestServer.MakeBytes(300000);
            string target = Path.Combine(_directory, "file.bin");
            var guid = Guid.NewGuid();

            var result = Download(_server.Add("/file.bin", data), target, guid);

            Assert.Equal(DownloadResult.COMPLETE, result.State);
            Assert.Equal(guid, result.Guid);
            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.False(File.Exists(target + ".tracker"));
        }

        [Fact]
        public void MissingFileGivesFileNotFoundWithoutRetry()
        {
            string target = Path.Combine(_directory, "missing.bin");

            var result = Download(_server.BaseUrl + "/missing.bin", target, Guid.NewGuid());

            Assert.Equal(DownloadResult.FILE_NOT_FOUND, result.State);
            // The server counts every request for a path, 404 answers included, so a count of one
            // shows a single attempt.
            Assert.Equal(1, _server.Requests["/missing.bin"]);
            Assert.False(File.Exists(target));
        }
    }
}
