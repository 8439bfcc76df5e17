/*
 * Downloads one range of a file through a SimpleDownload child and raises the child's data and
 * completion as its own. When the child is cancelled, a new child starts from the first byte not yet
 * read, up to MaxChildAttempts times; after that this download is cancelled too and holds no child,
 * which is how MultiPartDownload.CleanOutDeadChunks recognizes it as dead. Stopping it stops the
 * child and drops it.
 */
using System;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.Contract.Events;
using Calnevel.Downloader.Business.DownloadBuilder;

namespace Calnevel.Downloader.Business.Download
{
    public class ResumingDownload : AbstractDownload
    {
        public const int MaxChildAttempts = 5;

        private readonly SimpleDownloadBuilder _downloadBuilder;

        private SimpleDownload _simpleDownload;

        private int _childAttempts;

        /// <summary>
        /// Set once the first child is made, so a download without a child after it is known to be
        /// dead rather than not yet started.
        /// </summary>
        public bool hasAttemptedToHaveAChild;

        public ResumingDownload(Uri url, int bufferSize, long offset, long maxReadBytes, IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker, SimpleDownloadBuilder downloadBuilder, string debugKey)
            : base(url, bufferSize, offset, maxReadBytes, requestBuilder, downloadChecker, debugKey, "ResumingDownload")
        {
            _downloadBuilder = downloadBuilder;
        }

        /// <summary>
        /// Bytes of this range received from all children so far.
        /// </summary>
        public long SumOfBytesRead { get; private set; }

        public SimpleDownload GetSimpleDownload()
        {
            return _simpleDownload;
        }

        /// <summary>
        /// The part of this range not yet received, or null when nothing is left.
        /// </summary>
        public DownloadRange GetCurrentRange()
        {
            long remaining = MaxReadBytes - SumOfBytesRead;
            return remaining > 0 ? new DownloadRange(Offset + SumOfBytesRead, remaining) : null;
        }

        protected override void OnStart()
        {
            StartChild();
        }

        private void StartChild()
        {
            SimpleDownload child;
            lock (Monitor)
            {
                if (Stopping) return;
                hasAttemptedToHaveAChild = true;
                child = (SimpleDownload)_downloadBuilder.Build(Url, BufferSize, Offset + SumOfBytesRead, MaxReadBytes - SumOfBytesRead, debugKey);
                child.DataReceived += ChildDataReceived;
                child.DownloadCompleted += ChildCompleted;
                child.DownloadCancelled += ChildCancelled;
                _simpleDownload = child;
            }
            child.Start();
        }

        protected override void OnStop()
        {
            SimpleDownload child;
            lock (Monitor)
            {
                child = _simpleDownload;
                _simpleDownload = null;
            }
            child?.Stop();
        }

        private void ChildDataReceived(DownloadDataReceivedEventArgs args)
        {
            // Counted only once the listeners have taken the block, as SimpleDownload counts its own:
            // GetCurrentRange never runs ahead of the parent's record of what is left, and a block
            // whose write threw is asked for again by the next child.
            OnDataReceived(new DownloadDataReceivedEventArgs(this, args.Data, args.Offset, args.Count));
            SumOfBytesRead += args.Count;
        }

        private void ChildCompleted(DownloadEventArgs args)
        {
            lock (Monitor)
            {
                state = DownloadState.Completed;
            }
            OnDownloadCompleted(new DownloadEventArgs(this));
        }

        private void ChildCancelled(DownloadCancelledEventArgs args)
        {
            bool giveUp;
            lock (Monitor)
            {
                args.Download.DetachAllHandlers();
                if (Stopping || _simpleDownload != args.Download) return;
                _childAttempts++;
                giveUp = _childAttempts >= MaxChildAttempts;
                if (giveUp)
                {
                    _simpleDownload = null;
                    state = DownloadState.Cancelled;
                }
            }
            if (giveUp)
            {
                OnDownloadCancelled(new DownloadCancelledEventArgs(this, args.Exception));
            }
            else
            {
                LogWrapper.Logger.Debug("{0} restarting its range from {1} after {2} was cancelled", debugId, Offset + SumOfBytesRead, args.Download.GetDebugId());
                StartChild();
            }
        }
    }
}
