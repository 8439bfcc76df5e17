/*
 * Exception for a download check that did not succeed. Beside the inner exception, it keeps the
 * check's result with whatever status code, size and resume flag it held.
 */
using System;

namespace Calnevel.Downloader.Business.Contract.Exceptions
{
    public class DownloadCheckNotSuccessfulException : Exception
    {
        public DownloadCheckNotSuccessfulException(string message, Exception innerException, DownloadCheckResult downloadCheckResult) : base(message, innerException)
        {
            DownloadCheckResult = downloadCheckResult;
        }

        public DownloadCheckResult DownloadCheckResult { get; }
    }
}
