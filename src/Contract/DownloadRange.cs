/*
 * A run of bytes of the remote file: Start is the first byte and End the last, both inclusive, so a
 * range of Length 0 ends one byte before it starts. Serializable because the tracker file holds
 * the ranges still to do and the part-file ranges.
 */
using System;

namespace Calnevel.Downloader.Business.Contract
{
    [Serializable]
    public class DownloadRange
    {
        public DownloadRange(long start, long length)
        {
            Start = start;
            Length = length;
        }

        public long Start { get; }

        public long Length { get; }

        public long End
        {
            get { return Start + Length - 1; }
        }
    }
}
