namespace Calnevel.Downloader.Business.Contract.Events
{
    /// <summary>
    /// Count bytes of Data, from its start, that belong at file position Offset.
    /// </summary>
    public class DownloadDataReceivedEventArgs : DownloadEventArgs
    {
        public DownloadDataReceivedEventArgs(IDownload download, byte[] data, long offset, int count) : base(download)
        {
            Data = data;
            Offset = offset;
            Count = count;
        }

        public byte[] Data { get; }

        public long Offset { get; }

        public int Count { get; }
    }
}
