/*
 * Gives each test its own TestServer and a new folder under the temp directory, named by a fresh
 * GUID. Dispose shuts the server and deletes the folder with everything in it.
 */
using System;
using System.IO;

namespace Calnevel.Downloader.Business.Tests
{
    /// <summary>A test with its own server and its own download folder.</summary>
    public abstract class DownloadFolderTest : IDisposable
    {
        protected readonly TestServer _server = new TestServer();
        protected readonly string _directory = Path.Combine(Path.GetTempPath(), "dl-tests", Guid.NewGuid().ToString("N"));

        protected DownloadFolderTest()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_directory, true);
        }
    }
}
