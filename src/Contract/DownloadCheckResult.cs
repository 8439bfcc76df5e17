/*
 * What a download check learnt of the remote file. A check that threw carries only Exception.
 */
using System;

namespace Calnevel.Downloader.Business.Contract
{
    public class DownloadCheckResult
    {
        public bool SupportsResume { get; set; }

        public long Size { get; set; }

        public int? StatusCode { get; set; }

        public bool Success { get; set; }

        public Exception Exception { get; set; }
    }
}
