/*
 * The contract every download follows. Start and Stop drive it and State reports it. Progress and
 * outcome arrive through the five events, DetachAllHandlers drops every subscriber at once, and
 * GetDebugId names the download in logs.
 */
using System;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.Contract.Events;

namespace Calnevel.Downloader.Business.Contract
{
    public interface IDownload
    {
        event Action<DownloadStartedEventArgs> DownloadStarted;

        event Action<DownloadCancelledEventArgs> DownloadCancelled;

        event Action<DownloadEventArgs> DownloadCompleted;

        event Action<DownloadEventArgs> DownloadStopped;

        event Action<DownloadDataReceivedEventArgs> DataReceived;

        DownloadState State { get; }

        void Start();

        void Stop();

        void DetachAllHandlers();

        string GetDebugId();
    }
}
