/*
 * Base of the classes that listen to a download's events. Attach hands the download to OnAttach
 * and, for a multi-part download, keeps it in AttachedMultiPartDownload; Detach and Dispose undo
 * that through OnDetach.
 */
using System;
using System.Collections.Generic;
using Calnevel.Downloader.Business.Download;

namespace Calnevel.Downloader.Business.Contract
{
    public abstract class AbstractDownloadObserver : IDisposable
    {
        protected readonly object Monitor = new object();

        private readonly List<IDownload> _attachedDownloads = new List<IDownload>();

        protected MultiPartDownload AttachedMultiPartDownload { get; private set; }

        public void Attach(IDownload download)
        {
            lock (Monitor)
            {
                _attachedDownloads.Add(download);
                if (download is MultiPartDownload multiPartDownload)
                {
                    AttachedMultiPartDownload = multiPartDownload;
                }
            }
            OnAttach(download);
        }

        public void Detach(IDownload download)
        {
            lock (Monitor)
            {
                if (!_attachedDownloads.Remove(download)) return;
            }
            OnDetach(download);
        }

        protected abstract void OnAttach(IDownload download);

        protected abstract void OnDetach(IDownload download);

        public virtual void Dispose()
        {
            List<IDownload> downloads;
            lock (Monitor)
            {
                downloads = new List<IDownload>(_attachedDownloads);
            }
            foreach (IDownload download in downloads)
            {
                Detach(download);
            }
        }
    }
}
