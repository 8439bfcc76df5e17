using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;

using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.Contract.Events;
using Calnevel.Downloader.Business.Contract.Exceptions;
using Calnevel.Downloader.Business.Observer;
using Calnevel.Downloader.Business.Utils;

namespace Calnevel.Downloader.Business.Download
{
    /// <summary>
    /// Coordinates the child ResumingDownload objects; AddChunk and RemoveChunk let a caller change
    /// how many run at once.
    /// </summary>
    public class MultiPartDownload : AbstractDownload
    {
        #region Static

        /// <summary>
        /// Sets how many static pieces a new download is split into, and the length of
        /// PartialFilesRanges. That array's length is fixed when each ResumeStatusCollection is
        /// constructed, so a later change to this field does not resize existing collections.
        /// </summary>
        public static int MaxChunks = 20;

        /// <summary>
        /// Written to and read from the tracker file with BinaryFormatter, so every field not
        /// marked NonSerialized survives a restart.
        /// </summary>
        [Serializable]
        public class ResumeStatusCollection
        {
            public ResumeStatusCollection(List<DownloadRange> toDoRanges, string mpdId)
            {
                ToDoRanges = toDoRanges ?? new List<DownloadRange>();
                OrigMpdId = mpdId;
                Hh = new HashHelper();
            }
            
            /// <summary>
            /// ConcurrentBag allows duplicates. UpdateDoneFiles checks Contains before it adds, but
            /// AddFileIndexToDoneFiles does not, so GetFilesMovedToDoneTotalCnt counts every add.
            /// </summary>
            private readonly ConcurrentBag<int> _filesMovedToDone = new ConcurrentBag<int>();
            private int? lastChunkFileProcessed;
            private int? currChunkFileProcessing;
            public int RespawnCount;
            public bool Done;
            public string OrigMpdId;
            /// <summary>
            /// Not serialized, so it is false again after a load, and the first
            /// GetFileIndexesMovedToDone call rescans the disk.
            /// </summary>
            [NonSerialized] private bool _checkedExistingDoneFiles;
            public HashHelper Hh;
            /// <summary>
            /// Looks on disk for chunk files named after the full download name, a dot, the index
            /// and ".done", for each index from 0 up to NumOfFileChunks - 1, and records any found
            /// index not already in the bag. If the download name is empty, or the scan throws (the
            /// exception is logged and swallowed), the checked flag stays unset, so the next call
            /// tries again.
            /// </summary>
            private void UpdateDoneFiles()
            {
                if (String.IsNullOrEmpty(RuntimeTrackingSingleton.Instance.FullDownloadFileName))
                {
                    return;
                }
                try
                {
                    string fullPath = RuntimeTrackingSingleton.Instance.FullDownloadFileName;
                    LogWrapper.Logger.Debug("Looking for files starting with " + fullPath + " and ending with .done");
                    // Holding the lock between Contains and Add keeps AddFileIndexToDoneFiles from
                    // adding the same index in between.
                    lock (m_Lock)
                    {
                        for (int i = 0; i < RuntimeTrackingSingleton.NumOfFileChunks; i++)
                        {
                            string checkFileName = fullPath + "." + i + ".done";
                            if (!_filesMovedToDone.Contains(i))
                            {
                                if (File.Exists(checkFileName))
                                {
                                    LogWrapper.Logger.Debug("Found Done File " + checkFileName + " but it wasn't in the rsColl, so adding it now...");
                                    _filesMovedToDone.Add(i);
                                }
                            }
                        }

                        _checkedExistingDoneFiles = true;
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(ex.Message + " " + ex.StackTrace);
                }
            }


            public DownloadRange[] PartialFilesRanges = new DownloadRange[MaxChunks];

            /// <summary>
            /// Byte ranges still to fetch. DownloadDataReceived replaces an entry with whatever is
            /// left of it after each block. An empty list with no active children is the completion
            /// condition.
            /// </summary>
            public List<DownloadRange> ToDoRanges;
            
            /// <summary>
            /// Guards the done-file bag and the two chunk-index setters. The getters read without
            /// it.
            /// </summary>
            private object m_Lock = new object();

            /// <summary>
            /// Scans the disk once per instance (see UpdateDoneFiles), then returns the live bag
            /// itself, not a copy.
            /// </summary>
            public ConcurrentBag<int> GetFileIndexesMovedToDone()
            {
                if (!_checkedExistingDoneFiles)
                {
                    UpdateDoneFiles();
                }
                return _filesMovedToDone;
            }

            /// <summary>
            /// Does not trigger the disk scan, so before GetFileIndexesMovedToDone is called it
            /// counts only indexes added in memory.
            /// </summary>
            public int GetFilesMovedToDoneTotalCnt()
            {
                return _filesMovedToDone.Count; 
            }

            public void AddFileIndexToDoneFiles(int i)
            {
                lock (m_Lock)
                {
                    _filesMovedToDone.Add(i);
                }
            }
            
            /// <summary>
            /// Only the setter takes m_Lock; reads are not synchronised with it.
            /// </summary>
            public int? LastChunkFileProcessed
            {
                get { return lastChunkFileProcessed; }
                set
                {
                    lock (m_Lock)
                    {
                        lastChunkFileProcessed = value;
                    }
                }
            }

            public int? CurrChunkFileProcessing
            {
                get { return currChunkFileProcessing; }
                set
                {
                    lock (m_Lock)
                    {
                        currChunkFileProcessing = value;
                    }
                }

            }


        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Builds each child for a given offset and length. The result is cast to ResumingDownload,
        /// so the builder must produce that type.
        /// </summary>
        private readonly IDownloadBuilder _downloadBuilder;
        /// <summary>
        /// Where RsColl is persisted. The constructor reads it, and
        /// PersistResumeStatusToTrackerFile overwrites it.
        /// </summary>
        private readonly FileInfo _trackerFile;
        private readonly DownloadRangeHelper _downloadRangeHelper = new DownloadRangeHelper();
        /// <summary>
        /// The children currently owned by this download. Every read and write of it goes through
        /// Monitor, except GetActiveChunks.
        /// </summary>
        private readonly List<ResumingDownload> _downloads = new List<ResumingDownload>();
        /// <summary>
        /// Set from the server's response during the download check. When false, OnStart starts a
        /// single child.
        /// </summary>
        private bool _remoteHostSupportsChunking;
        /// <summary>
        /// If given to the constructor, PerformInitialDownloadCheck returns this in place of the
        /// live result, and it also serves as the size fallback when the live checks keep reporting
        /// a bad size.
        /// </summary>
        public DownloadCheckResult InitialDownloadCheckResult;
        private int _initialChunks;
        public ResumeStatusCollection RsColl;
        /// <summary>
        /// Stamped by StartDownload. AddChunk refuses to add another child within 2 seconds of it.
        /// </summary>
        private DateTimeOffset? _lastStartedDownloadOfNextRange;
        /// <summary>
        /// Starts at default(DateTimeOffset), so the first received block is far more than 3
        /// seconds later and triggers a persist.
        /// </summary>
        private DateTimeOffset _lastPersistedStatus;


        #endregion
        
        #region Constructor

        /// <summary>
        /// Throws when numberOfParts is 0 or less or downloadBuilder is null. It raises the
        /// process-wide ServicePointManager connection limit to numberOfParts if that is lower, but
        /// never lowers it.
        /// </summary>
        public MultiPartDownload(Uri url, int bufferSize, int numberOfParts, IDownloadBuilder downloadBuilder, IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker, FileInfo trackerFile, string downloadPath, string debugKey, List<DownloadRange> toDoRanges = null, DownloadCheckResult downloadCheckResult = null)
            : base(url, bufferSize, 0, 0, requestBuilder, downloadChecker, debugKey, "MultiPartDownload")
        {
            InitialDownloadCheckResult = downloadCheckResult;
            _initialChunks = numberOfParts;
            DownloadPath = downloadPath;
            if (_initialChunks <= 0)
            {
                throw new ArgumentException("numberOfParts <= 0 (" + _initialChunks + ")");
            }
            if (downloadBuilder == null)
            {
                throw new ArgumentNullException(nameof(downloadBuilder));
            }

            _downloadBuilder = downloadBuilder;
            _trackerFile = trackerFile;
            
            LogWrapper.Logger.Debug("TrackerFile in mpd set to " + trackerFile);

            if (ServicePointManager.DefaultConnectionLimit < numberOfParts)
            {
                ServicePointManager.DefaultConnectionLimit = numberOfParts;
            }

            if (File.Exists(_trackerFile.FullName))
            {
                try
                {
                    RsColl = GetStatusCollectionFromTrackerFile();
                    // Reusing the persisted id keeps log lines for one file under the same id
                    // across restarts.
                    debugId = RsColl.OrigMpdId;
                }
                catch (Exception)
                {
                    // Reached only if loading throws despite the loader's own retries.
                    RsColl = new ResumeStatusCollection(toDoRanges, GetDebugId());
                }
            }
            else
            {
                RsColl = new ResumeStatusCollection(toDoRanges, GetDebugId());
            }
        }
        
        #endregion


        #region Public Methods

        /// <summary>
        /// The order matters. The check sets _remoteHostSupportsChunking and ExpectedFileSizeBytes,
        /// the range step needs the check's size, and StartDownloads needs the ranges. With one
        /// chunk, the ranges are still split into MaxChunks pieces. They are then fetched one after
        /// another, as each completion starts the next.
        /// </summary>
        protected override void OnStart()
        {
            DownloadCheckResult downloadCheck = PerformInitialDownloadCheck();
            if (!_remoteHostSupportsChunking)
            {
                _initialChunks = 1;
            }
            
            DetermineFileRangeSizes(downloadCheck);
            StartDownloads(downloadCheck);
        }

        /// <summary>
        /// Reports the value from the last download check, and false before OnStart has run.
        /// </summary>
        public bool RemoteHostSupportsResume()
        {
            return _remoteHostSupportsChunking;
        }

        
        /// <summary>
        /// Takes a snapshot of _downloads under the lock, then stops each child outside it.
        /// Handlers are detached before Stop, so a cancellation raised while stopping does not
        /// reach downloadCancelled, which would start a new range.
        /// </summary>
        protected override void OnStop()
        {
            LogWrapper.Logger.Debug("Here in MPD OnStop()");

            List<ResumingDownload> activeDownloads = new List<ResumingDownload>();
            
            lock (Monitor)
            {
                if(_downloads != null && _downloads.Count > 0) activeDownloads = new List<ResumingDownload>(_downloads);
            }
            
            foreach (ResumingDownload dloads in activeDownloads)
            {
                dloads.DetachAllHandlers();
                dloads.Stop();
            }

            lock (Monitor)
            {
                state = DownloadState.Stopped;
            }

            // Persist status after stop, unless persisting is currently locked.
            if (!RuntimeTrackingSingleton.Instance.GetPersistLockStatus())
            {
                PersistResumeStatusToTrackerFile();
            }
        }

        #endregion
        
        #region Downloads handling
        /// <summary>
        /// Reads the count without Monitor. It still includes dead children until
        /// CleanOutDeadChunks removes them.
        /// </summary>
        public int GetActiveChunks()
        {
            return _downloads.Count();
        }

        /// <summary>
        /// A child is dead when it has tried and failed to create its inner SimpleDownload, or when
        /// that inner download is Cancelled. It removes one dead child per pass and restarts the
        /// scan, because removing inside the foreach would break the enumeration. It stops after a
        /// pass that finds none.
        /// </summary>
        public void CleanOutDeadChunks()
        {
            lock (Monitor)
            {
                bool cleanedUp = false;
                while (!cleanedUp)
                {
                    ResumingDownload deadRd = null;


                    foreach (ResumingDownload rdd in _downloads)
                    {
                        if (rdd.GetSimpleDownload() == null && rdd.hasAttemptedToHaveAChild)
                        {
                            deadRd = rdd;
                            break;
                        }

                        if (rdd.GetSimpleDownload() != null && rdd.GetSimpleDownload().State == DownloadState.Cancelled)
                        {
                            deadRd = rdd;
                            break;
                        }

                    }

                    if (deadRd != null)
                    {
                        LogWrapper.Logger.Debug("Removing RD {0} b/c it no longer has an associated SD", deadRd.GetDebugId(), debugKey);
                        _downloads.Remove(deadRd);
                    }
                    else
                    {
                        cleanedUp = true;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Logs each child's progress as an integer percentage. For example, 250 bytes read out of
        /// 1000 gives 25, and 333 out of 1000 truncates to 33.
        /// </summary>
        public void DebugInfo()
        {
            lock (Monitor)
            {
                int i = 1;
                LogWrapper.Logger.Debug("", debugKey);
                foreach (ResumingDownload item in _downloads)
                {
                    var sd = item.GetSimpleDownload();
                    if (sd != null)
                    {
                        LogWrapper.Logger.Debug("Chunk" + i +
                                                " " + sd.GetDebugId() + " (RD " + item.GetDebugId() + ") - " + ((sd.GetSumOfBytesRead() * 100) / (sd.GetMaxReadBytes())) +
                                                "% - FROM " + sd.Offset + ", at " + sd.GetCurrentOffset() + " - total of " +
                                                sd.GetMaxReadBytes() + " bytes, read " + sd.GetSumOfBytesRead() + " bytes", debugKey);
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("RD " + item.GetDebugId() + " HAS NO SimpleDownload..???? (from MPD " + debugId + ")", debugKey);
                    }
                    i++;
                }
                LogWrapper.Logger.Debug("", debugKey);
            }
        }
        
        

        public void debugOutputRangeInfo(string note = "")
        {
            lock (Monitor)
            {
                RsColl.ToDoRanges.Sort(new DownloadRangeSort());

                foreach (DownloadRange dr in RsColl.ToDoRanges)
                {
                    long start = dr.Start;
                    long end = (dr.Length + dr.Start) - 1;
                    long length = dr.Length;

                    LogWrapper.Logger.Debug(note + " ToDoRange: " + start + " to " + end + " (" + length + " bytes remaining in this range)", debugKey);

                    if (start < 0 || end < 0 || length < 0 || start > end)
                    {
                        LogWrapper.Logger.Debug("Numbers have gone bad... either " + start + " or " + end + " are < 0, or " + length + "<0, or " + start + " > " + end);
                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.NumbersWentBad);
                        throw new Exception("Numbers are bad!!!!");
                    }
                }

                LogWrapper.Logger.Debug("<- ranges");

                // Each value is a fraction, so 0.25 is logged as 25%.
                var tlmData = AkamaiPragmaTelemetrySingleton.Instance.GetObservedAkamaiCodePercentages(debugKey);

                foreach (var kvp in tlmData)
                {
                    double percentage = kvp.Value * 100;
                    LogWrapper.Logger.Debug(kvp.Key + " - " + percentage + "%");
                }
            }
        }

        public string GetDebugOutputRangeInfo(string note = "")
        {
            lock (Monitor)
            {
                RsColl.ToDoRanges.Sort(new DownloadRangeSort());

                StringBuilder sb = new StringBuilder();
                int cnt = 0;

                foreach (DownloadRange dr in RsColl.ToDoRanges)
                {
                    sb.Append(note + " ToDoRange: " + dr.Start + " to " + ((dr.Length + dr.Start) - 1) + " (" + dr.Length + " bytes remaining in this range)\r\n");
                    cnt++;
                }

                sb.Append("There were " + cnt + " ranges total... ");
                return sb.ToString();
            }
        }

        public string DownloadPath { get; }

        /// <summary>
        /// Repeats the check until the server reports success with a size of at least 10000 bytes.
        /// Each retry waits 2 seconds. The counter rises after each failed attempt and the limit
        /// test comes first, so the 21st failing check (about 40 seconds of sleeps) ends the loop.
        /// A failed status then throws. A bad size instead falls back to
        /// InitialDownloadCheckResult's size if it is positive, and throws otherwise. Every
        /// bad-size round also makes an extra CheckDownloadDebug request.
        /// </summary>
        private DownloadCheckResult PerformInitialDownloadCheck()
        {
            int retryChecks = 0;
            DownloadCheckResult downloadCheck = DownloadChecker.CheckDownload(Url, RequestBuilder);
            int retryLimit = 20;
            int minValidSize = 10000;

            while (true)
            {
                if (downloadCheck.Success == false)
                {
                    string exDetails = string.Format("Download check was not successful. HTTP status code: " + downloadCheck.StatusCode);

                    if (retryChecks >= retryLimit)
                    {
                        throw new DownloadCheckNotSuccessfulException("RETRIES EXCEEDED: " + exDetails, downloadCheck.Exception, downloadCheck);
                    }
                    else
                    {
                        LogWrapper.Logger.Debug(exDetails);
                    }
                }
                else if (downloadCheck.Size < minValidSize)
                {
                    string errorDetails =
                        string.Format("Download check was not successful. Did not receive valid size from server for file at url " + Url 
                                                                                                                                    + " (size reported as " + downloadCheck.Size + " bytes). HTTP Status Code is " + 
                                      downloadCheck.StatusCode + " and SupportsResume=" + downloadCheck.SupportsResume);

                    errorDetails = errorDetails + "\r\n FULL REQUEST: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest;
                    errorDetails = errorDetails + "\r\n FULL RESPONSE: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse;
                    

                    // From here on, downloadCheck holds the debug request's result, so a later
                    // break or throw in this branch uses that result and its exception, not the
                    // first one.
                    DownloadCheckResult firstDlCheck = downloadCheck;
                    downloadCheck = DownloadChecker.CheckDownloadDebug(Url, RequestBuilder);
                    errorDetails += "TRIED AGAIN with a zero offset....";
                    
                    errorDetails += string.Format("RETRY ZERO OFFSET INFO -> (size reported as " + downloadCheck.Size + " bytes). HTTP Status Code is " + 
                        downloadCheck.StatusCode + " and SupportsResume=" + downloadCheck.SupportsResume);

                    
                    // Accepted only when the first check returned 206 with no size (-1) and the
                    // request without a range then returned 200 with a size above 10000.
                    if (firstDlCheck.StatusCode == 206 && firstDlCheck.Size == -1) //this is a special scenario where we only got a 206 when using a range request to the file; so let's remove the range and try again 
                    {
                        if (downloadCheck.StatusCode == 200 && downloadCheck.Size > minValidSize) //the status code indicates the removing the offset/range request was successful
                        {
                            LogWrapper.Logger.Debug(errorDetails);
                            LogWrapper.Logger.Debug("RETRIED without range success! Will use this respond as download check result");
                            LogWrapper.Logger.Debug("Download Re-Check Info" +
                                                    "\r\n REQUEST: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest +
                                                    "\r\n RESPONSE: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse);
                            
                            _remoteHostSupportsChunking = downloadCheck.SupportsResume;
                            ExpectedFileSizeBytes = downloadCheck.Size;
                            break; // important!
                        }
                    }

                    if (retryChecks >= retryLimit)
                    {
                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.BadFileSize);
                        // This fallback never assigns _remoteHostSupportsChunking, so on a first
                        // start it stays false and OnStart uses one chunk.
                        if (InitialDownloadCheckResult != null && InitialDownloadCheckResult.Size > 0)
                        {
                            LogWrapper.Logger.Debug("The response just received from the web host contained a bad size; so instead returning the ORIGINAL DownloadCheckResult which has a size of " + InitialDownloadCheckResult.Size);
                            ExpectedFileSizeBytes = InitialDownloadCheckResult.Size;
                            break;
                        }
                        else
                        {
                            throw new DownloadCheckNotSuccessfulException("RETRIES EXCEEDED, and NO valid DownloadCheckResult is available to return: " + errorDetails,
                                downloadCheck.Exception, downloadCheck);
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Debug(errorDetails);
                    }
                }
                else
                {
                    LogWrapper.Logger.Debug("Download Check Info" +
                                            "\r\n REQUEST: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest +
                                            "\r\n RESPONSE: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse);


                    _remoteHostSupportsChunking = downloadCheck.SupportsResume;
                    ExpectedFileSizeBytes = downloadCheck.Size;
                    break;
                }
                LogWrapper.Logger.Debug("RETRYING DOWNLOAD CHECK IN 2 SECONDS....");
                Thread.Sleep(2000);
                downloadCheck = DownloadChecker.CheckDownload(Url, RequestBuilder);
                retryChecks++;
            }

            // When a result was supplied, it is returned even if the live check just succeeded.
            // That makes DetermineFileRangeSizes use its size, while ExpectedFileSizeBytes may
            // hold the live size. Otherwise the live result is stored for any later start of this
            // object.
            if (InitialDownloadCheckResult != null)
            {
                downloadCheck = InitialDownloadCheckResult;
            }
            else if (InitialDownloadCheckResult == null)
            {
                InitialDownloadCheckResult = downloadCheck;
            }

            // A path matching no ready drive, such as a network share, gets -1 and is not refused.
            var availableBytes = GetTotalFreeSpace(Path.GetPathRoot(Path.GetFullPath(DownloadPath)).ToUpper());

            // Compares free space with the full expected size, not the bytes still missing, so a
            // resumed download needs room for the whole file.
            if (availableBytes >= 0 && availableBytes < ExpectedFileSizeBytes)
            {
                throw new IOException("Insufficient available space on disk");
            }

            return downloadCheck;
        }

        /// <summary>
        /// Matches the drive name exactly. The caller upper-cases the path root, so "c:\data\x"
        /// gives "C:\" and matches drive C. A UNC root matches no drive and returns -1.
        /// </summary>
        private long GetTotalFreeSpace(string driveName)
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (d.IsReady && d.Name == driveName)
                {
                    return d.AvailableFreeSpace;
                }
            }
            return -1;
        }

        /// <summary>
        /// Null until a download check succeeds. StartDownloads reads .Value.
        /// </summary>
        public long? ExpectedFileSizeBytes { get; private set; }


        private void DetermineFileRangeSizes(DownloadCheckResult downloadCheck)
        {
            lock (Monitor)
            {
                string toDoRangesState = "";
                if (RsColl.ToDoRanges.Count == 0)
                {
                    RsColl.ToDoRanges = DetermineInitialToDoRange(downloadCheck.Size);
                    
                    var tmpRanges = DetermineInitialToDoRange(downloadCheck.Size);
                    RsColl.ToDoRanges = SplitToDoRangesForNumberOfParts(MaxChunks, RsColl.ToDoRanges, debugId);
                    var tmpRanges2 = SplitToDoRangesForNumberOfParts(MaxChunks, tmpRanges, debugId);

                    tmpRanges2.CopyTo(RsColl.PartialFilesRanges);
                    toDoRangesState = "set";
                }
                else
                {
                    // Ranges passed in without a tracker file leave the static ranges to be split here.
                    if (RsColl.PartialFilesRanges[0] == null)
                        SplitToDoRangesForNumberOfParts(MaxChunks, DetermineInitialToDoRange(downloadCheck.Size), debugId).CopyTo(RsColl.PartialFilesRanges);
                    toDoRangesState = "retrieved";
                }

                LogWrapper.Logger.Debug("Just " + toDoRangesState + " the following static ranges:");
                // Each slot must be filled by now. A null entry would make this logging throw.
                for (int i = 0; i < RsColl.PartialFilesRanges.Length; i++)
                {
                    LogWrapper.Logger.Debug("Range " + i + " = " + RsColl.PartialFilesRanges[i].Start + " - " + RsColl.PartialFilesRanges[i].End);
                }


                

                LogWrapper.Logger.Debug("AND NOW DYNAMIC RANGE INFO THEY JUST BEEN " + toDoRangesState);
                debugOutputRangeInfo();
            }
        }
        #region Download related methods
        private void StartDownloads(DownloadCheckResult downloadCheck)
        {
            long remainingSize = RsColl.ToDoRanges == null ? 0 : (ExpectedFileSizeBytes - RsColl.ToDoRanges.Sum(x => x.Length)).Value;

            OnDownloadStarted(new DownloadStartedEventArgs(this, downloadCheck, remainingSize));
            // Starts at most _initialChunks children on the first ranges in list order. For
            // example, 4 chunks and 20 ranges start 4 children, and the other 16 ranges wait for
            // StartDownloadOfNextRange.
            for (int i = 0; i < _initialChunks && i < RsColl.ToDoRanges.Count; i++)
            {
                DownloadRange nextRange = RsColl.ToDoRanges[i];
                
                ResumingDownload rd = (ResumingDownload)_downloadBuilder.Build(Url, BufferSize, nextRange.Start, nextRange.Length, debugKey);
                _downloads.Add(rd);

                StartDownload(rd);
            }
        }

        /// <summary>
        /// Repeatedly halves the longest range until there are numberOfChunks ranges. Splitting a
        /// single 1000-byte range into 4 gives 500+500, then 250+250+500, then four ranges of 250.
        /// The second half runs from the midpoint to the old End, so it takes any odd byte: if End
        /// is 1000, a 1001-byte range at 0 becomes 500 bytes at 0 and 501 bytes at 500. The list
        /// passed in is changed in place before a sorted copy is returned.
        /// </summary>
        private static List<DownloadRange> SplitToDoRangesForNumberOfParts(int numberOfChunks, List<DownloadRange> ranges, String debugId)
        {

            LogWrapper.Logger.Debug("SPLITTING RANGES for this mpd " + debugId);
            // if we don't have enough ranges, split the largest ranges in half and re-add to the collection
            while (ranges.Count < numberOfChunks)
            {
                DownloadRange rangeToSplit = ranges.FirstOrDefault(r => r.Length == ranges.Max(r2 => r2.Length));
                ranges.Remove(rangeToSplit);

                long startOfSplit = rangeToSplit.Start;
                long newLen = (rangeToSplit.Length) / 2;
                long startOfSplit2 = startOfSplit + newLen;
                long newLen2 = rangeToSplit.End - startOfSplit2 + 1;

                ranges.Add(new DownloadRange(startOfSplit, newLen));
                ranges.Add(new DownloadRange(startOfSplit2, newLen2));
            }

            ranges = ranges.OrderBy(range => range.Start).ToList();

            return ranges;
        }

        /// <summary>
        /// Returns the collection's own array, so changes made by the caller affect RsColl.
        /// </summary>
        public DownloadRange[] GetPartialFilesRanges()
        {
            return RsColl.PartialFilesRanges;
        }

        /// <summary>
        /// Subscribes the handlers before Start so that no early event is missed, and stamps the
        /// time that AddChunk uses to throttle.
        /// </summary>
        private void StartDownload(ResumingDownload rd)
        {
            _lastStartedDownloadOfNextRange = DateTimeOffset.UtcNow;
            
            rd.DataReceived += DownloadDataReceived;
            rd.DownloadCancelled += downloadCancelled;
            rd.DownloadCompleted += downloadCompleted;
            rd.Start();
        }



        /// <summary>
        /// Returns false when a child started less than 2 seconds ago. It also returns false when
        /// the runtime tracker reports too many recent connection errors, but only while at least
        /// one chunk is active, so a download with no children can still add one. A true result
        /// does not mean a child started, because StartDownloadOfNextRange may find no free range.
        /// </summary>
        public bool AddChunk()
        {
            bool cancelForMiliseconds = false;
            if (_lastStartedDownloadOfNextRange != null)
            {
                TimeSpan tsLastDownloadStarted = DateTimeOffset.UtcNow.Subtract((DateTimeOffset) _lastStartedDownloadOfNextRange);
                cancelForMiliseconds = tsLastDownloadStarted.TotalSeconds < 2;
            }
            
            bool tooMuchBadnessRecently = false;
            
            if (RuntimeTrackingSingleton.Instance.MoreThanMaxConnectionErrorsInXSeconds(0, 20))
            {
                tooMuchBadnessRecently = true;
            }

            if ((tooMuchBadnessRecently && GetActiveChunks() > 0) || cancelForMiliseconds)
            {
                LogWrapper.Logger.Debug("**********************", debugKey);
                if (cancelForMiliseconds == false)
                {
                    LogWrapper.Logger.Debug("**** NOT ADDING CHUNK temporarily due to recent connection issues");
                }
                else
                {
                    LogWrapper.Logger.Debug("**** NOT ADDING CHUNK temporarily due to another ResumingDownload having spun up in the last few seconds");
                }
                LogWrapper.Logger.Debug("**********************", debugKey);
                return false;
            }
            LogWrapper.Logger.Debug("Waiting on lock to add chunk...");
            lock (Monitor)
            {
                // Only an exact match stops here. With more children than ranges, the search runs
                // anyway and simply finds nothing free.
                if (GetActiveChunks() == RsColl.ToDoRanges.Count)
                {
                    LogWrapper.Logger.Debug("Not adding chunk since it seems already there are the same number of chunks as there are ranges");
                    return false;
                }
                LogWrapper.Logger.Debug("**********************", debugKey);
                LogWrapper.Logger.Debug("****  ADDING CHUNK * " + debugKey);
                LogWrapper.Logger.Debug("**********************", debugKey);
                StartDownloadOfNextRange();
            }

            return true;
        }

        /// <summary>
        /// The initial bound is Int32.MaxValue, so a child with that many or more bytes left is
        /// never picked. With 5 MB and 300 KB left on two children, the 300 KB child is stopped.
        /// Children without a SimpleDownload or a known maximum are skipped.
        /// </summary>
        public void RemoveChunk()
        {

            LogWrapper.Logger.Debug("**********************", debugKey);
            LogWrapper.Logger.Debug("**** REMOVING CHUNK *", debugKey);
            LogWrapper.Logger.Debug("**********************", debugKey);

            // IMPORTANT to kill the download with the smallest amount of data left to download
            lock (Monitor)
            {
                long smallestRemainingRange = Int32.MaxValue;
                ResumingDownload rdToKill = null;
                foreach (var rd in _downloads)
                {
                    if (rd.GetMaxReadBytes() != null && rd.GetSimpleDownload() != null)
                    {
                        var remainingForCurrRange = (rd.GetMaxReadBytes() - rd.SumOfBytesRead);
                        if (remainingForCurrRange < smallestRemainingRange)
                        {
                            smallestRemainingRange = remainingForCurrRange.Value;
                            rdToKill = rd;
                        }
                    }
                }

                try
                {
                    if (rdToKill != null)
                    {
                        rdToKill.Stop();
                        
                    }
                    // Removes the stopped child from _downloads once its inner download reports
                    // Cancelled. Exceptions are logged, not rethrown.
                    CleanOutDeadChunks();
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("Found Exception when run the CleanOutDeadChunks in RemoveChunk method." + e);
                }
            }
        }


        /// <summary>
        /// A single range from byte 0 covering fileSize bytes. It is the input to
        /// SplitToDoRangesForNumberOfParts.
        /// </summary>
        private static List<DownloadRange> DetermineInitialToDoRange(long fileSize)
        {
            List<DownloadRange> res = new List<DownloadRange>();
            
            DownloadRange rng = new DownloadRange(0, fileSize);
            res.Add(rng);
            
            return res;
        }

        private void StartDownloadOfNextRange()
        {

            List<DownloadRange> alreadyTakenRanges;
            // Tags this call's log lines so concurrent searches can be told apart.
            string debugRangeFinderId = Tools.RandomString(5);

            lock (Monitor)
            {
                LogWrapper.Logger.Debug("Entered SDONR NextRange Lock Area {0}", debugRangeFinderId);
                LogWrapper.Logger.Debug("Looking for available range.... there are " + RsColl.ToDoRanges.Count + " to choose from (THERE SHOULD BE > 0 UNLESS DOWNLOAD IS DONE)", debugKey);
                // Dead children are removed first, so their ranges become available again.
                CleanOutDeadChunks();
                LogWrapper.Logger.Debug("Looking from a list of {0} ranges and comparing against {1} current downloads as children of this MPD {2}", RsColl.ToDoRanges.Count, _downloads.Count, GetDebugId(), debugKey);

                DownloadRange nextRange;
                try
                {
                    alreadyTakenRanges = new List<DownloadRange>();

                    // Every child that is not Cancelled claims the range from its offset for its
                    // maximum byte count.
                    foreach (var activeDl in _downloads)
                    {
                        if (activeDl.State != DownloadState.Cancelled)
                        {

                            alreadyTakenRanges.Add(new DownloadRange(activeDl.Offset, activeDl.GetMaxReadBytes().Value));
                            LogWrapper.Logger.Debug("{1}  Should be avoiding {0} from {2}", activeDl.Offset, debugRangeFinderId, activeDl.GetDebugId());
                        }
                    }

                    nextRange = RsColl.ToDoRanges.FirstOrDefault(r =>
                        _downloads.Any(r2 => _downloadRangeHelper.RangesCollide(r, r2.GetCurrentRange())) == false 
                        && r.Length > 0
                        && alreadyTakenRanges.Any(p => p.Start >= r.Start && (p.End > r.End) == false) == false);
                }
                catch (Exception ex)
                {
                    // Any exception in the search, such as a child whose maximum byte count is
                    // null, leaves nextRange null, so no child starts on this call.
                    LogWrapper.Logger.Error("Error caught when calling 'RangesCollide' (assigning null to nextRange for further handling) -> " + ex.Message + "\r\n" + ex.StackTrace);
                    nextRange = null;
                }


                if (nextRange != null)
                {
                    if (nextRange.Length <= 0)
                    {
                        LogWrapper.Logger.Debug("Removing range ending at {0}", nextRange.End, debugKey);
                        RsColl.ToDoRanges.Remove(nextRange);
                        LogWrapper.Logger.Debug("Couldn't find new download range b/c length was <= 0. ", debugKey);
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("FOUND RANGE from {0} and length of {1} bytes and debugRangeFinderId is {2}", nextRange.Start, nextRange.Length, debugRangeFinderId, debugKey);


                        ResumingDownload rd = (ResumingDownload)_downloadBuilder.Build(Url, BufferSize, nextRange.Start, nextRange.Length, debugKey);
                        _downloads.Add(rd);

                        StartDownload(rd);
                    }
                }
                else
                {
                    LogWrapper.Logger.Debug("No download range available to choose from... there are {0} ToDoRanges at this time... if >0 then they are all currently being handled by a chunk, else download is done)", RsColl.ToDoRanges.Count, debugKey);
                    int rc = RsColl.ToDoRanges.Count(range => (range.Length > 0));
                    LogWrapper.Logger.Debug("Number of ranges with Length > 0 is " + rc + " and total ToDoRanges count is " + RsColl.ToDoRanges.Count, debugKey);
                }
            }

            LogWrapper.Logger.Debug("Exited NextRange Lock Area {0}", debugRangeFinderId);



            // Retry the completion check if the collection was modified while it was being enumerated.
            bool retryOnErr = true;
            while (retryOnErr)
            {
                try
                {
                    lock (Monitor)
                    {
                        // This check runs on every call, so when the last child completes, its
                        // completion handler, which removes it first, is what raises the
                        // download's own completion event.
                        if (_downloads.Any() == false && RsColl.ToDoRanges.Count == 0)
                        {
                            // DOWNLOAD COMPLETE!!
                            LogWrapper.Logger.Debug("From MultiPartDOwnload asserting this download is complete due to 0 ToDoRanges and no items in RD 'downloads' collection");
                            state = DownloadState.Complete;
                            OnDownloadCompleted(new DownloadEventArgs(this));
                        }
                    }
                    retryOnErr = false;
                }
                catch (Exception)
                {
                    // A completion listener's exception, after Complete is set, is not retried.
                    retryOnErr = state != DownloadState.Complete;
                }
            }
        }

        /// <summary>
        /// Reads state without the lock first as a fast path, then applies the same empty-children,
        /// empty-ranges test as StartDownloadOfNextRange, without raising any event.
        /// </summary>
        public bool IsFinished()
        {
            if (state == DownloadState.Complete)
            {
                return true;
            }

            lock (Monitor)
            {
                if (_downloads.Any() == false && RsColl.ToDoRanges.Count == 0)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion


        private void DownloadDataReceived(DownloadDataReceivedEventArgs args)
        {
            DownloadRange justDownloadedRange;
            bool persist = DateTimeOffset.UtcNow.Subtract(_lastPersistedStatus).TotalSeconds >= 3;

            long argsOffset = args.Offset;
            int argsByteCount = args.Count;
            byte[] argsData = args.Data;

            lock (Monitor)
            {
                justDownloadedRange = new DownloadRange(argsOffset, argsByteCount);


                try
                {
                    DownloadRange matchingRange;
                    List<DownloadRange> difference;
                    try
                    {
                        matchingRange = RsColl.ToDoRanges.Single(r => _downloadRangeHelper.RangesCollide(r, justDownloadedRange));
                    }
                    catch (Exception ex)
                    {
                        LogWrapper.Logger.Debug(args.Download.GetDebugId() + " was looking for a todoRange that matches the downloaded data from curr offset of {0} and total size of {1} bytes", argsOffset, argsByteCount);
                        LogWrapper.Logger.Debug("Probably just now found no matching ranges to just downloaded range from offset {0} with byte count {1} of where only one was expected... " + ex.Message, argsOffset, argsByteCount);

                        RuntimeTrackingSingleton.Instance.CollisionCount += 1;

                        if (args?.Download != null)
                        {
                            var tempRd = (ResumingDownload)args.Download;
                            if (tempRd?.GetCurrentRange() != null)
                            {
                                LogWrapper.Logger.Debug("Attempting to stop this RD which currently starts at " + tempRd.GetCurrentRange().Start);
                            }
                            RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.NotOneRange);
                            tempRd?.GetSimpleDownload()?.Kill();
                        }
                        return;
                    }

                    RsColl.ToDoRanges.Remove(matchingRange);
                    difference = _downloadRangeHelper.RangeDifference(matchingRange, justDownloadedRange);
                    if ((difference?.Count ?? 0) > 0)
                    {
                        RsColl.ToDoRanges.AddRange(difference);
                    }
                    if (persist && !RuntimeTrackingSingleton.Instance.GetPersistLockStatus())
                    {
                        PersistResumeStatusToTrackerFile(false);
                    }

                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("Found Exception in MPD.DownloadDataReceived: " + ex);
                }
            }
            OnDataReceived(new DownloadDataReceivedEventArgs(this, argsData, argsOffset, argsByteCount));
        }

        /// <summary>
        /// FileMode.Create truncates the tracker file, so it always holds the latest full snapshot.
        /// Only an IOException is caught and turned into false. Other exceptions, such as from
        /// serialization, propagate to the caller. debugHash only appears in the log.
        /// </summary>
        public bool PersistResumeStatusToTrackerFile(bool sendMessage = false, string debugHash = "")
        {
            lock (Monitor)
            {
                try
                {
                    using (Stream streamWriter = File.Open(_trackerFile.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();

                        formatter.Serialize(streamWriter, RsColl);
                        _lastPersistedStatus = DateTimeOffset.UtcNow;

                        LogWrapper.Logger.Debug("SUCCEEDED to persist file with respawn count of " + RsColl.RespawnCount + ", and lastDoneFileProcessed is " + RsColl.LastChunkFileProcessed + " and cutoff hash is " + debugHash + " and bytes added to hh is  " + RsColl.Hh.totalBytesAdded);

                        return true;
                    }


                }
                catch (IOException ex)
                {
                    LogWrapper.Logger.Error("FAILED to persist file with respawn count of " + RsColl.RespawnCount + " - " + ex, debugKey);
                }

                return false;
            }
        }

        /// <summary>
        /// Tries five times, 500 ms apart. Each successful load raises RespawnCount by one in
        /// memory, which is written back only by the next persist. If every attempt fails, it
        /// returns a fresh empty collection tagged with this download's id, not null.
        /// </summary>
        private ResumeStatusCollection GetStatusCollectionFromTrackerFile()
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    using (Stream trackerFile = File.Open(_trackerFile.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        ResumeStatusCollection rs = (ResumeStatusCollection)(formatter.Deserialize(trackerFile));
                        rs.RespawnCount += 1;

                        LogWrapper.Logger.Debug("SUCCEEDED in opening file... respawn count is " + rs.RespawnCount);
                        return rs;
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("FAILURE in opening file... respawn count is therefore unvailable... this is retry #{0} of 4" + ex.Message + " " + ex.StackTrace, i);
                    Thread.Sleep(500);
                }
            }

            return new ResumeStatusCollection(null, GetDebugId());
        }

        /// <summary>
        /// Same retry loop as the instance loader, but it returns null after five failures. It also
        /// triggers the done-file scan, which finds files only once RuntimeTrackingSingleton has a
        /// download file name.
        /// </summary>
        public static ResumeStatusCollection GetStatusCollectionFromTrackerFile(string file)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    using (Stream trackerFile = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        ResumeStatusCollection rs = (ResumeStatusCollection)(formatter.Deserialize(trackerFile));
                        rs.RespawnCount += 1;
                        LogWrapper.Logger.Debug("SUCCEEDED in opening file... (respawn count is " + rs.RespawnCount);
                        LogWrapper.Logger.Debug("LastChunk File Processed: " + rs.LastChunkFileProcessed);
                        var fileIndexes = rs.GetFileIndexesMovedToDone();
                        foreach (Int32 i2 in fileIndexes)
                        {
                            LogWrapper.Logger.Debug("File(s) (supposedly) moved to done: " + i2 );
                        }

                        return rs;
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("FAILURE in opening file... respawn count is therefore unvailable... this is retry #{0} of 4" + ex.Message + " " + ex.StackTrace, i);
                    Thread.Sleep(500);
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the finished child before searching, so its range is no longer counted as taken
        /// and the completion test can see an empty _downloads.
        /// </summary>
        private void downloadCompleted(DownloadEventArgs args)
        {
            lock (Monitor)
            {
                ResumingDownload rd = (ResumingDownload)args.Download;
                _downloads.Remove(rd);
                StartDownloadOfNextRange();
            }
        }

        /// <summary>
        /// The cancelled child is not removed here. StartDownloadOfNextRange's CleanOutDeadChunks
        /// drops it if its inner download is Cancelled. When the tracker reports too many recent
        /// connection errors, nothing replaces the child until a later AddChunk or completion.
        /// </summary>
        private void downloadCancelled(DownloadCancelledEventArgs args)
        {
            bool tooMuchBadnessRecently = RuntimeTrackingSingleton.Instance.MoreThanMaxConnectionErrorsInXSeconds(0, 1);

            if (tooMuchBadnessRecently == false)
            { 
                LogWrapper.Logger.Debug("MPD {0} Starting up download of a next range due to close of " + args.Download.GetDebugId(), GetDebugId());
                StartDownloadOfNextRange();
            }
            else
            {
                LogWrapper.Logger.Debug("MPD {0} NOT Starting up download of a next range due to close of " + args.Download.GetDebugId(), GetDebugId() + " because there have been too many connection errors in the last second.");
            }
        }


        class DownloadRangeSort : IComparer<DownloadRange>
        {
            // Test the ranges by their End values.
            public int Compare(DownloadRange c1, DownloadRange c2)
            {
                return c1.End.CompareTo(c2.End);
            }
        }

    }
}
