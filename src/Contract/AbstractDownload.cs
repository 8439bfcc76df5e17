/*
 * Base of every download. Start runs OnStart on a thread of its own; an exception that leaves
 * OnStart cancels the download with that exception. Stop raises the Stopping flag that a running
 * download reads, calls OnStop and raises DownloadStopped. All downloads share the static Monitor
 * lock for their state and their lists.
 */
using System;
using System.Threading;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.Contract.Events;
using Calnevel.Downloader.Business.Observer;

namespace Calnevel.Downloader.Business.Contract
{
    public abstract class AbstractDownload : IDownload
    {
        /// <summary>
        /// One lock shared by every download of every kind, not one per instance. Taking it in one
        /// download blocks state changes in all the others. ResumingDownload also holds it while it
        /// builds and wires a child.
        /// </summary>
        public static readonly object Monitor = new object();

        /// <summary>
        /// Holds the downloadType, a space and the tracking counter's next value. It names the run
        /// thread and prefixes log lines.
        /// </summary>
        protected string debugId;
        protected readonly string debugKey;
        /// <summary>
        /// Written only while Monitor is held. Start sets Running, Run sets Cancelled, and Stop
        /// sets Stopped only from Running.
        /// </summary>
        protected DownloadState state = DownloadState.Initialized;

        protected AbstractDownload(Uri url, int bufferSize, long offset, long maxReadBytes, IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker, string debugKey, string downloadType)
        {
            Url = url;
            BufferSize = bufferSize;
            Offset = offset;
            MaxReadBytes = maxReadBytes;
            RequestBuilder = requestBuilder;
            DownloadChecker = downloadChecker;
            this.debugKey = debugKey;
            // Each instance takes its own counter value, so two downloads of the same type still
            // get different ids.
            debugId = downloadType + " " + RuntimeTrackingSingleton.Instance.GetNextDebugCounterValue();
        }

        public event Action<DownloadStartedEventArgs> DownloadStarted;
        public event Action<DownloadCancelledEventArgs> DownloadCancelled;
        public event Action<DownloadEventArgs> DownloadCompleted;
        public event Action<DownloadEventArgs> DownloadStopped;
        public event Action<DownloadDataReceivedEventArgs> DataReceived;

        public Uri Url { get; }

        public int BufferSize { get; }

        /// <summary>
        /// File position of the first byte of this download.
        /// </summary>
        public long Offset { get; }

        /// <summary>
        /// Bytes to read from Offset; zero or less reads to the end of the file.
        /// </summary>
        public long MaxReadBytes { get; }

        protected IWebRequestBuilder RequestBuilder { get; }

        protected IDownloadChecker DownloadChecker { get; }

        /// <summary>
        /// Set by Stop under Monitor.
        /// </summary>
        protected bool Stopping { get; private set; }

        public DownloadState State
        {
            get { return state; }
        }

        public string GetDebugId()
        {
            return debugId;
        }

        public long? GetMaxReadBytes()
        {
            // The nullable return here always carries MaxReadBytes and is never null.
            return MaxReadBytes;
        }

        public void Start()
        {
            // Stopping is cleared here, so a stopped download can be started again. State reads
            // Running as soon as Start returns, before the thread has begun OnStart.
            lock (Monitor)
            {
                Stopping = false;
                state = DownloadState.Running;
            }
            // A background thread does not keep the process alive. Naming it after debugId ties
            // the thread to the download's log lines.
            var thread = new Thread(Run) { IsBackground = true, Name = debugId };
            thread.Start();
        }

        /// <summary>
        /// Runs on the download's own thread. Only an exception sets state here; a normal return
        /// from OnStart leaves the state to the subclass. The cancel event is raised on this
        /// thread, after the lock is released.
        /// </summary>
        private void Run()
        {
            try
            {
                OnStart();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("{0} failed to start: {1}", debugId, e);
                lock (Monitor)
                {
                    state = DownloadState.Cancelled;
                }
                OnDownloadCancelled(new DownloadCancelledEventArgs(this, e));
            }
        }

        /// <summary>
        /// A Completed or Cancelled state is kept, and so is Initialized. OnStop and
        /// DownloadStopped run outside the lock, and the event is raised even when the download
        /// never ran.
        /// </summary>
        public void Stop()
        {
            lock (Monitor)
            {
                Stopping = true;
                if (state == DownloadState.Running)
                {
                    state = DownloadState.Stopped;
                }
            }
            OnStop();
            OnDownloadStopped(new DownloadEventArgs(this));
        }

        /// <summary>
        /// Sets every event to null. ResumingDownload calls this on a cancelled child so that
        /// nothing the child raises later reaches the parent.
        /// </summary>
        public void DetachAllHandlers()
        {
            DownloadStarted = null;
            DownloadCancelled = null;
            DownloadCompleted = null;
            DownloadStopped = null;
            DataReceived = null;
        }

        protected abstract void OnStart();

        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// With no subscriber the ?. skips the call. Handlers run on the caller's thread, usually
        /// the download thread.
        /// </summary>
        protected void OnDownloadStarted(DownloadStartedEventArgs args)
        {
            DownloadStarted?.Invoke(args);
        }

        protected void OnDownloadCancelled(DownloadCancelledEventArgs args)
        {
            DownloadCancelled?.Invoke(args);
        }

        protected void OnDownloadCompleted(DownloadEventArgs args)
        {
            DownloadCompleted?.Invoke(args);
        }

        protected void OnDownloadStopped(DownloadEventArgs args)
        {
            DownloadStopped?.Invoke(args);
        }

        protected void OnDataReceived(DownloadDataReceivedEventArgs args)
        {
            DataReceived?.Invoke(args);
        }
    }
}
