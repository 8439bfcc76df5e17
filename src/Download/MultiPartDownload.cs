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
    public class MultiPartDownload : AbstractDownload
    {
        /// <summary>
        /// Number of ranges the whole file is split into on a fresh start. It also sets the length
        /// of PartialFilesRanges, read when each ResumeStatusCollection is created.
        /// </summary>
        public static int MaxChunks = 20;

        private readonly IDownloadBuilder _downloadBuilder;
        /// <summary>
        /// Child range downloads owned by this object. Entries are added when started and removed
        /// on completion or by CleanOutDeadChunks.
        /// </summary>
        private readonly List<ResumingDownload> _downloads = new List<ResumingDownload>();
        
        /// <summary>
        /// Written by PersistResumeStatusToTrackerFile and read back in the constructor when the
        /// file already exists.
        /// </summary>
        private readonly FileInfo _trackerFile;

        /// <summary>
        /// Set only by a successful download check. While false, OnStart starts a single child.
        /// </summary>
        private bool _remoteHostSupportsChunking;

        /// <summary>
        /// Starts at the default DateTimeOffset, so the first data event is already three or more
        /// seconds past it and triggers a save.
        /// </summary>
        private DateTimeOffset _lastPersistedStatus;

        /// <summary>
        /// When supplied, PerformInitialDownloadCheck returns this instead of its fresh check, and
        /// uses its size as a fallback when retries run out. Otherwise it is set to the first check
        /// that passes.
        /// </summary>
        public DownloadCheckResult InitialDownloadCheckResult = null;

        /// <summary>
        /// This will persist throughout (helps us to resume at certain spots)
        /// </summary>
        public ResumeStatusCollection RsColl;

        /// <summary>
        /// Supplies the collision test and the range difference used when picking ranges and
        /// consuming received data.
        /// </summary>
        private readonly DownloadRangeHelper _downloadRangeHelper = new DownloadRangeHelper();

        /// <summary>
        /// How many children StartDownloads launches at once; forced to 1 when the host lacks range
        /// support.
        /// </summary>
        private int _initialChunks;

        public string DownloadPath { get; }

        /// <summary>
        ///     This is a class to help keep track of where each chunk needs its file to start writing
        /// </summary>
        [Serializable]
        public class ResumeStatusCollection
        {

            /// <summary>
            /// Guards the done-file bag and the two chunk-file index properties. It is separate
            /// from Monitor.
            /// </summary>
            private object m_Lock = new object();
            
            /// <summary>
            /// Incremented on the loaded copy each time the collection is read back from a tracker
            /// file.
            /// </summary>
            public int RespawnCount;
            
            public DownloadRange[] PartialFilesRanges = new DownloadRange[MaxChunks];
            /// <summary>
            /// A bag allows repeated values. Only UpdateDoneFiles checks Contains before adding.
            /// </summary>
            [NonSerialized]
            private ConcurrentBag<int> _filesMovedToDone = new ConcurrentBag<int>();

            /// <summary>
            /// The bag is not serialized (Mono can't); UpdateDoneFiles refills it from the .done files.
            /// </summary>
            [System.Runtime.Serialization.OnDeserialized]
            private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
            {
                _filesMovedToDone = new ConcurrentBag<int>();
            }

            /// <summary>
            /// A null list becomes an empty one, which makes DetermineFileRangeSizes treat the
            /// download as new and split the whole file.
            /// </summary>
            public ResumeStatusCollection(List<DownloadRange> toDoRanges, string mpdId)
            {
                ToDoRanges = toDoRanges ?? new List<DownloadRange>();
                OrigMpdId = mpdId;
                Hh = new HashHelper();
            }
            
            /// <summary>
            /// Looks on disk for files named "&lt;FullDownloadFileName&gt;.&lt;i&gt;.done" for i
            /// from 0 to 19 and records each index not yet in the bag. For a name "x.bin" it checks
            /// "x.bin.0.done" through "x.bin.19.done". With an empty name nothing runs and the flag
            /// stays false, so the next call tries again. Exceptions are logged and also leave the
            /// flag false.
            /// </summary>
            private void UpdateDoneFiles()
            {
                if (!string.IsNullOrEmpty(RuntimeTrackingSingleton.Instance.FullDownloadFileName))
                {
                    try
                    {
                        string fileToLookForInBaseForm = RuntimeTrackingSingleton.Instance.FullDownloadFileName;

                        LogWrapper.Logger.Debug("Looking for files starting with " + fileToLookForInBaseForm + " and ending with .done");
                        lock (m_Lock)
                        {

                            for (int i = 0; i < RuntimeTrackingSingleton.NumOfFileChunks; i++)
                            {
                            
                                string fileToLookFor = fileToLookForInBaseForm + "." + i + ".done";
                            
                                if (!_filesMovedToDone.Contains(i) && File.Exists(fileToLookFor))
                                {
                                    LogWrapper.Logger.Debug("Found Done File " + fileToLookFor + " but it wasn't in the rsColl, so adding it now...");
                                    _filesMovedToDone.Add(i);
                                }
                            }

                            // The flag is not serialized, so each copy loaded from a tracker file
                            // rescans the disk once.
                            _checkedExistingDoneFiles = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWrapper.Logger.Error(ex.Message + " " + ex.StackTrace);
                    }
                }
            }

            /// <summary>
            /// Triggers the one-time disk scan before handing back the live bag itself.
            /// </summary>
            public ConcurrentBag<int> GetFileIndexesMovedToDone()
            {
                if (!_checkedExistingDoneFiles)
                    UpdateDoneFiles();

                return _filesMovedToDone;
            }

            /// <summary>
            /// Counts the bag without the disk scan, so before GetFileIndexesMovedToDone runs it
            /// may omit done files present on disk.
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
            /// Part-file indexes; writes go through m_Lock while reads do not lock.
            /// </summary>
            private int? lastChunkFileProcessed = null;
            private int? currChunkFileProcessing = null;

            public int? LastChunkFileProcessed
            {
                get
                {
                    return lastChunkFileProcessed;
                    
                }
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
                get
                {
                    return currChunkFileProcessing;
                }
                set
                {
                    lock (m_Lock)
                    {
                        currChunkFileProcessing = value;
                    }
                }
            }

            /// <summary>
            /// NonSerialized, so a deserialized instance starts with false.
            /// </summary>
            [NonSerialized]
            private bool _checkedExistingDoneFiles = false;
            public bool Done = false;
            /// <summary>
            /// Debug id of the download that first created this collection. The constructor copies
            /// it back into debugId on resume, so logs keep one id across restarts.
            /// </summary>
            public string OrigMpdId;
            /// <summary>
            /// Its totalBytesAdded value is logged with each save.
            /// </summary>
            public HashHelper Hh;
            /// <summary>
            /// Byte ranges not yet received. It is shrunk by DownloadDataReceived and emptied when
            /// the download is done.
            /// </summary>
            public List<DownloadRange> ToDoRanges;
        }


        /// <param name="trackerFile">
        ///     Where the tracker file is located on local filesystem... used when
        ///     respawning process to continue where last left off
        /// </param>
        public MultiPartDownload(
            Uri url,
            int bufferSize,
            int numberOfParts,
            IDownloadBuilder downloadBuilder,
            IWebRequestBuilder requestBuilder,
            IDownloadChecker downloadChecker,
            FileInfo trackerFile,
            string downloadPath,
            string debugKey,
            List<DownloadRange> toDoRanges = null,
            DownloadCheckResult downloadCheckResult = null)
            : base(url, bufferSize, 0, 0, requestBuilder, downloadChecker, debugKey, "MultiPartDownload")
        {
            InitialDownloadCheckResult = downloadCheckResult;

            _initialChunks = numberOfParts;

            DownloadPath = downloadPath;

            // Zero or negative part counts are rejected before any other setup.
            if (_initialChunks <= 0)
            {
                throw new ArgumentException("numberOfParts <= 0 (" + _initialChunks + ")");
            }

            if (downloadBuilder == null)
            {
                throw new ArgumentNullException("downloadBuilder");
            }

            _downloadBuilder = downloadBuilder;

            _trackerFile = trackerFile;

            LogWrapper.Logger.Debug("TrackerFile in mpd set to " + trackerFile);

            //when the threads pool for web download connection were full, and the next are created, they are blocked
            if (ServicePointManager.DefaultConnectionLimit < numberOfParts)
                ServicePointManager.DefaultConnectionLimit = numberOfParts;

            // An existing tracker file means a restart, so saved ranges are reused. A failure
            // while loading falls back to a fresh collection built from the passed ranges.
            if (File.Exists(_trackerFile.FullName))
            {
                try
                {
                    RsColl = GetStatusCollectionFromTrackerFile();

                    // Keeps the id of the run that created the tracker file.
                    debugId = RsColl.OrigMpdId;
                }
                catch (Exception)
                {
                    RsColl = new ResumeStatusCollection(toDoRanges, GetDebugId());
                }
            }
            else
            {
                RsColl = new ResumeStatusCollection(toDoRanges, GetDebugId());
            }
        }

        /// <summary>
        /// Order matters: the check sets ExpectedFileSizeBytes and range support, and ranges must
        /// exist before children start.
        /// </summary>
        protected override void OnStart()
        {
            DownloadCheckResult downloadCheck = PerformInitialDownloadCheck();
            
            // Ranges are still split into MaxChunks pieces; only the number of children
            // launched at first drops to one.
            if (!_remoteHostSupportsChunking)
            {
                _initialChunks = 1;
            }

            DetermineFileRangeSizes(downloadCheck);

            StartDownloads(downloadCheck);
        }


        /// <summary>
        /// Reflects the last successful check, so it is false before OnStart or when only the size
        /// fallback was used.
        /// </summary>
        public bool RemoteHostSupportsResume()
        {
            return _remoteHostSupportsChunking;
        }

        /// <summary>
        /// Stops every child and then saves progress. The list is copied under the lock and the
        /// children are stopped outside it, so handlers that change _downloads under Monitor cannot
        /// alter the list being enumerated.
        /// </summary>
        protected override void OnStop()
        {

            LogWrapper.Logger.Debug("Here in MPD OnStop()");
            

            List<ResumingDownload> downloadsCopyColl = new List<ResumingDownload>();

            lock (Monitor)
            {
                if (_downloads != null && _downloads.Count > 0)
                {
                    downloadsCopyColl = new List<ResumingDownload>(_downloads);
                }
            }

            foreach (ResumingDownload rd in downloadsCopyColl)
            {
                rd.DetachAllHandlers();
                rd.Stop();
            }

            lock (Monitor)
            {
                state = DownloadState.Stopped;
            }

             // Saving is skipped while the runtime persist lock is on; DownloadDataReceived
             // applies the same check.
             if (!RuntimeTrackingSingleton.Instance.GetPersistLockStatus())
                 PersistResumeStatusToTrackerFile();

        }

        /// <summary>
        /// Counts every child object, including dead ones not yet removed by CleanOutDeadChunks.
        /// </summary>
        public int GetActiveChunks()
        {
            return _downloads.Count();
        }

        /// <summary>
        /// Removes children whose inner download is missing after an attempt to create one, or is
        /// Cancelled. Each pass removes at most one and restarts the scan, because removing from a
        /// List inside its foreach throws InvalidOperationException. The loop ends after a full
        /// pass finds nothing. Callers may already hold Monitor, since the lock is re-entrant.
        /// </summary>
        public void CleanOutDeadChunks()
        {
            lock (Monitor)
            {
                bool doneRefreshingList = false;
                while (!doneRefreshingList)
                {
                    ResumingDownload rdFoundNeedingDestroy = null;
                    foreach (var rdToCheck in _downloads)
                    {
                        // a resumingDownload that tried to get a simpleDownload but has none is dead
                        if (rdToCheck.GetSimpleDownload() == null && rdToCheck.hasAttemptedToHaveAChild)
                        {
                            rdFoundNeedingDestroy = rdToCheck;
                            break;
                        }
                        else
                            // if the child is cancelled, clean it out too.
                            if (rdToCheck.GetSimpleDownload() != null && rdToCheck.GetSimpleDownload().State == DownloadState.Cancelled)
                            {
                                rdFoundNeedingDestroy = rdToCheck;
                                break;
                            }
                    }

                    if (rdFoundNeedingDestroy != null)
                    {
                        LogWrapper.Logger.Debug("Removing RD {0} b/c it no longer has an associated SD", rdFoundNeedingDestroy.GetDebugId(), debugKey);
                        _downloads.Remove(rdFoundNeedingDestroy);
                    }
                    else
                    {
                        doneRefreshingList = true;
                    }

                }
                
            }
        }

        /// <summary>
        /// Logs each child's start offset, current offset, byte totals and percentage done.
        /// Children without an inner download are reported instead of being skipped.
        /// </summary>
        public void DebugInfo()
        {
            lock (Monitor)
            {

                int idx = 1;

                LogWrapper.Logger.Debug("", debugKey);
                
                foreach (ResumingDownload rd in _downloads)
                {
                    SimpleDownload sd = rd.GetSimpleDownload();

                    if (sd != null)
                    {
                        LogWrapper.Logger.Debug("Chunk" + idx + " {0} (RD {6}) - {5}% - FROM {1}, at {2} - total of {3} bytes, read {4} bytes"
                            , sd.GetDebugId()
                            , sd.Offset
                            , sd.GetCurrentOffset()
                            , sd.GetMaxReadBytes()
                            , sd.GetSumOfBytesRead()
                            , sd.GetSumOfBytesRead() * 100 / sd.GetMaxReadBytes()
                            , rd.GetDebugId()
                            , debugKey
                            );
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("RD {0} HAS NO SimpleDownload..???? (from MPD {1})", rd.GetDebugId(), debugId, debugKey);
                    }

                    idx++;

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
                    long s = dr.Start;
                    long e = dr.Length + dr.Start - 1;
                    long l = dr.Length;

                    LogWrapper.Logger.Debug(note + " ToDoRange: {0} to {1} ({2} bytes remaining in this range)",
                        s, e, l, debugKey);
                    
                    if (s < 0 || e < 0 || l < 0 || s > e)
                    {
                        LogWrapper.Logger.Debug("Numbers have gone bad... either " + s + " or " + e + " are < 0, or " + l + "<0, or " + s + " > " + e);
                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.NumbersWentBad);
                        throw new Exception("Numbers are bad!!!!");
                    }

                }
                LogWrapper.Logger.Debug("<- ranges");


                // Each value is a fraction, so 0.25 is logged as 25%.
                foreach (KeyValuePair<AkamaiCacheResponse, double> kvp in
                    AkamaiPragmaTelemetrySingleton.Instance.GetObservedAkamaiCodePercentages(debugKey))
                {
                    double pct = kvp.Value * 100.0;
                    LogWrapper.Logger.Debug(kvp.Key + " - " + pct + "%");
                }

            }
        }

        /// <summary>
        /// Same in-place sort and listing as debugOutputRangeInfo, returned as text and without the
        /// validation throw.
        /// </summary>
        public string GetDebugOutputRangeInfo(string note = "")
        {
            lock (Monitor)
            {

                RsColl.ToDoRanges.Sort(new DownloadRangeSort());

                StringBuilder sb = new StringBuilder();

                int count = 0;
                foreach (DownloadRange dr in RsColl.ToDoRanges)
                {
                    sb.Append(note + " ToDoRange: " + dr.Start + " to " + (dr.Length + dr.Start - 1) + " (" + dr.Length + " bytes remaining in this range)" + "\r\n"  );
                    count++;
                }

                sb.Append("There were "  + count + " ranges total... ");
                return sb.ToString();

            }
        }

        /// <summary>
        /// Repeats the check every two seconds until it reports success with a size of at least
        /// 10000 bytes. The count starts at zero, and the throw happens when it reaches 20, so a
        /// server that keeps failing is checked 21 times, with 20 pauses, before the exception. A
        /// size under 10000 also triggers an extra CheckDownloadDebug call each round.
        /// </summary>
        private DownloadCheckResult PerformInitialDownloadCheck()
        {
            int checkRetries = 0;
            DownloadCheckResult downloadCheck = DownloadChecker.CheckDownload(Url, RequestBuilder);

            int maxTries = 20;

            while (true)
            {

                if (!downloadCheck.Success)
                {
                    string msg = string.Format("Download check was not successful. HTTP status code: " + downloadCheck.StatusCode);

                    if (checkRetries >= maxTries)
                    {
                        throw new DownloadCheckNotSuccessfulException("RETRIES EXCEEDED: " + msg, downloadCheck.Exception, downloadCheck);
                    }

                    LogWrapper.Logger.Debug(msg);
                }
                else if (downloadCheck.Size < 10000)
                {
                    string msg = string.Format("Download check was not successful. Did not receive valid size from server for file at url " + Url + " (size reported as " + downloadCheck.Size + " bytes). HTTP Status Code is " + downloadCheck.StatusCode + " and SupportsResume=" + downloadCheck.SupportsResume.ToString());

                    msg += "\r\n FULL REQUEST: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest;
                    msg += "\r\n FULL RESPONSE: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse;
                    
                    // try again to see if it was just a one time funny business
                    
                    downloadCheck = DownloadChecker.CheckDownloadDebug(Url, RequestBuilder);

                    msg += "TRIED AGAIN with a zero offset....";
                    msg += string.Format("RETRY ZERO OFFSET INFO -> (size reported as " + downloadCheck.Size + " bytes). HTTP Status Code is " + downloadCheck.StatusCode + " and SupportsResume=" + downloadCheck.SupportsResume.ToString());



                    if (checkRetries >= maxTries)
                    {
                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.BadFileSize);
                        
                        // After retries run out on small sizes, a supplied earlier result with a
                        // positive size is used. Range support is then left as it was, so OnStart
                        // uses a single child.
                        if (InitialDownloadCheckResult != null && InitialDownloadCheckResult.Size > 0)
                        {
                            LogWrapper.Logger.Debug("The response just received from the web host contained a bad size; so instead returning the ORIGINAL DownloadCheckResult which has a size of " + InitialDownloadCheckResult.Size);
                            ExpectedFileSizeBytes = InitialDownloadCheckResult.Size;
                            break;
                        }
                        else
                        {

                            throw new DownloadCheckNotSuccessfulException("RETRIES EXCEEDED, and NO valid DownloadCheckResult is available to return: " + msg, downloadCheck.Exception, downloadCheck);
                        }

                    }

                    LogWrapper.Logger.Debug(msg);
                    
                }
                else
                {
                    LogWrapper.Logger.Debug("Download Check Info" + "\r\n REQUEST: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest + "\r\n RESPONSE: " + RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse);

                    // Only this branch sets range support; size and support both come from the
                    // fresh check.
                    _remoteHostSupportsChunking = downloadCheck.SupportsResume;

                    ExpectedFileSizeBytes = downloadCheck.Size;
                    break;
                }

                LogWrapper.Logger.Debug("RETRYING DOWNLOAD CHECK IN 2 SECONDS....");
                // rest, and try again
                Thread.Sleep(2000);
                downloadCheck = DownloadChecker.CheckDownload(Url, RequestBuilder);

                checkRetries++;

            }

            // A supplied earlier result is returned, and its size drives range splitting, while
            // ExpectedFileSizeBytes keeps the freshly checked size.
            if (InitialDownloadCheckResult != null)
            {
                
                downloadCheck = InitialDownloadCheckResult;
            }

            if (InitialDownloadCheckResult == null)
                InitialDownloadCheckResult = downloadCheck;

            // The drive name is the uppercased root of the full path, so "c:\downloads" gives
            // "C:\", the form DriveInfo.Name uses, and a relative path is taken from the current
            // directory. A path matching no ready drive, such as a network share, gets -1: its free
            // space is unknown, so it is not refused.
            var diskSpaceAvailable = GetTotalFreeSpace(Path.GetPathRoot(Path.GetFullPath(DownloadPath)).ToUpper());
            if (diskSpaceAvailable >= 0 && diskSpaceAvailable < ExpectedFileSizeBytes)
            {
                throw new IOException("Insufficient available space on disk");
            }
            return downloadCheck;
        }
        /// <summary>
        /// Returns AvailableFreeSpace, which counts only space the current user may use, of the
        /// first ready drive whose Name matches exactly, or -1.
        /// </summary>
        long GetTotalFreeSpace(string driveName)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.AvailableFreeSpace;
                }
            }
            return -1;
        }

        /// <summary>
        /// Null until a check succeeds or falls back to the earlier result; StartDownloads treats
        /// null as zero bytes already done.
        /// </summary>
        public long? ExpectedFileSizeBytes { get; private set; }

        private void DetermineFileRangeSizes(DownloadCheckResult downloadCheck)
        {
            lock (Monitor)
            {
                string retrieveOrSet = "";

                if (RsColl.ToDoRanges.Count == 0)
                {
                    RsColl.ToDoRanges = DetermineInitialToDoRange(downloadCheck.Size);


                    // populate the dynamic and static ones
                    List<DownloadRange> todoRanges = DetermineInitialToDoRange(downloadCheck.Size);
                    RsColl.ToDoRanges = MultiPartDownload.SplitToDoRangesForNumberOfParts(MaxChunks, RsColl.ToDoRanges, this.debugId);
                    // The split yields exactly MaxChunks ranges from one range, since each pass
                    // adds one, so it fits the array of that length.
                    MultiPartDownload.SplitToDoRangesForNumberOfParts(MaxChunks, todoRanges, this.debugId).CopyTo(RsColl.PartialFilesRanges);




                    retrieveOrSet = "set";

                }
                else
                {
                    // Ranges passed in without a tracker file leave the static ranges to be split here.
                    if (RsColl.PartialFilesRanges[0] == null)
                        MultiPartDownload.SplitToDoRangesForNumberOfParts(MaxChunks, DetermineInitialToDoRange(downloadCheck.Size), this.debugId).CopyTo(RsColl.PartialFilesRanges);
                    retrieveOrSet = "retrieved";
                }

                LogWrapper.Logger.Debug("Just " + retrieveOrSet + " the following static ranges:");

                for (int i = 0; i < RsColl.PartialFilesRanges.Length; i++)
                {
                    LogWrapper.Logger.Debug("Range "+i+" = " + RsColl.PartialFilesRanges[i].Start + " - " + RsColl.PartialFilesRanges[i].End);
                }

                LogWrapper.Logger.Debug("AND NOW DYNAMIC RANGE INFO THEY JUST BEEN " + retrieveOrSet);


                // Also validates the ranges, throwing on bad numbers so OnStart fails before any
                // child starts.
                debugOutputRangeInfo();




            }
        }

        /// <summary>
        /// Reports bytes already downloaded, then launches the first children.
        /// </summary>
        private void StartDownloads(DownloadCheckResult downloadCheck)
        {
            // Bytes already done are the expected size minus all remaining range lengths. An
            // expected size of 1000000 with 600000 left gives 400000. A null expected size gives
            // 0.
            long alreadyDownloadedBytes = (RsColl.ToDoRanges == null) ? 0 : ((ExpectedFileSizeBytes  - RsColl.ToDoRanges.Sum(x => x.Length) ?? 0));

            OnDownloadStarted(new DownloadStartedEventArgs(this, downloadCheck, alreadyDownloadedBytes));


            // Takes ranges in list order; at this point the list is sorted by End, so the earliest
            // ranges start first.
            for (int i = 0; i < _initialChunks && i < RsColl.ToDoRanges.Count; i++)
            {
                DownloadRange dRange = RsColl.ToDoRanges[i];

                // The builder's result is cast, so any other type throws InvalidCastException.
                ResumingDownload rd = (ResumingDownload)_downloadBuilder.Build(Url, BufferSize, dRange.Start, dRange.Length, this.debugKey);
                _downloads.Add(rd);
                // start downloading that chunk
                
                StartDownload(rd);
            }

        }

        /// <summary>
        ///     Splits the longest range in halves until there are numberOfChunks ranges, then orders them by start
        /// </summary>
        /// <param name="numberOfChunks"></param>
        /// <param name="ranges"></param>
        /// <param name="debugId"></param>
        /// <returns></returns>
        private static List<DownloadRange> SplitToDoRangesForNumberOfParts(int numberOfChunks, List<DownloadRange> ranges, string debugId)
        {

            LogWrapper.Logger.Debug("SPLITTING RANGES for this mpd " + debugId);

            // Each pass removes the first longest range and adds two halves. With End as the last
            // byte, Start 0 and Length 11 becomes (0, 5) and (5, 6). The caller's list is changed
            // in place before the sorted copy is returned. A list already at or above the target
            // count is only sorted.
            while (ranges.Count < numberOfChunks)
            {
                DownloadRange longestRange = ranges
                    .FirstOrDefault(r => r.Length == ranges.Max(r2 => r2.Length));

                ranges.Remove(longestRange);

                long start = longestRange.Start;
                long halfLength = longestRange.Length/2;
                long secondRangeStart = start + halfLength;
                long secondRangeLength = longestRange.End - secondRangeStart + 1;

                ranges.Add(new DownloadRange(start, halfLength));
                ranges.Add(new DownloadRange(secondRangeStart, secondRangeLength));

                

            }

            ranges = ranges.OrderBy(range => range.Start)
                .ToList();

            return ranges;
        }

        /// <summary>
        /// Returns the live array held by RsColl, not a copy.
        /// </summary>
        public DownloadRange[] GetPartialFilesRanges()
        {
            return RsColl.PartialFilesRanges;
        }

        /// <summary>
        /// Records the start time for AddChunk's two-second throttle and subscribes before Start,
        /// so no event of the child is raised without these handlers.
        /// </summary>
        private void StartDownload(ResumingDownload rd)
        {

            LastStartedDownloadOfNextRange = DateTimeOffset.UtcNow;

            rd.DataReceived += DownloadDataReceived;
            rd.DownloadCancelled += downloadCancelled;
            rd.DownloadCompleted += downloadCompleted;

            rd.Start();
        }

        private DateTimeOffset? LastStartedDownloadOfNextRange = null;

        /// <summary>
        /// Returns false without starting anything when a child was started under two seconds ago.
        /// It also returns false on recent connection errors while at least one child is active;
        /// with no children it proceeds despite errors. Under the lock it also refuses when the
        /// child count equals the range count. A true result means a search was made, not that a
        /// child began.
        /// </summary>
        public bool AddChunk()
        {

            bool downloadedNextRangeTooSoon = false;
            if (LastStartedDownloadOfNextRange != null)
            {
                var span = DateTimeOffset.UtcNow.Subtract((DateTimeOffset)LastStartedDownloadOfNextRange);

                // if we last sent out a request for another range within a few seconds, another thread has not had time to latch onto that range
                downloadedNextRangeTooSoon = span.TotalSeconds < 2;
            }

            bool tooManyConnectionErrors = RuntimeTrackingSingleton.Instance.MoreThanMaxConnectionErrorsInXSeconds(0, 20);


            if ((tooManyConnectionErrors && GetActiveChunks() > 0 )
                ||
                downloadedNextRangeTooSoon
                )
            {
                LogWrapper.Logger.Debug("**********************",debugKey);
                if (!downloadedNextRangeTooSoon)
                    LogWrapper.Logger.Debug("**** NOT ADDING CHUNK temporarily due to recent connection issues");
                else
                    LogWrapper.Logger.Debug("**** NOT ADDING CHUNK temporarily due to another ResumingDownload having spun up in the last few seconds");

                LogWrapper.Logger.Debug("**********************", debugKey);

                return false;
            }

            LogWrapper.Logger.Debug("Waiting on lock to add chunk...");
            lock (AbstractDownload.Monitor)
            {

                // Only an exact match blocks; the count check happens before dead children are
                // cleaned out.
                if (GetActiveChunks() == RsColl.ToDoRanges.Count)
                {
                    LogWrapper.Logger.Debug("Not adding chunk since it seems already there are the same number of chunks as there are ranges");
                    return false;
                }

                LogWrapper.Logger.Debug("**********************", debugKey);
                LogWrapper.Logger.Debug("****  ADDING CHUNK * {0}", debugKey);
                LogWrapper.Logger.Debug("**********************", debugKey);

                StartDownloadOfNextRange();
            }

            return true;
        }

        public void RemoveChunk()
        {
            LogWrapper.Logger.Debug("**********************", debugKey);
            LogWrapper.Logger.Debug("**** REMOVING CHUNK *", debugKey);
            LogWrapper.Logger.Debug("**********************", debugKey);

            lock (Monitor)
            {

                long minBytesRemaining = int.MaxValue;

                ResumingDownload chunkToEnd = null;

                foreach (ResumingDownload rd in _downloads)
                {

                    if (rd.GetMaxReadBytes() != null && rd.GetSimpleDownload() != null && (rd.GetMaxReadBytes() - rd.SumOfBytesRead) < minBytesRemaining)
                    {
                        minBytesRemaining = (long) (rd.GetMaxReadBytes() - rd.SumOfBytesRead);
                        chunkToEnd = rd;

                    }
                }

                try
                {
                    if (chunkToEnd != null)
                    {
                        chunkToEnd.Stop();
                    }
                    CleanOutDeadChunks();

                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("Found Exception when run the CleanOutDeadChunks in RemoveChunk method." + ex);
                }
            }



        }

        /// <summary>
        /// One range from offset 0 covering the whole reported size; a size of 0 gives a
        /// zero-length range.
        /// </summary>
        private static List<DownloadRange> DetermineInitialToDoRange(long fileSize)
        {
            return new List<DownloadRange> { new DownloadRange(0, fileSize) };
        }

        

        private void StartDownloadOfNextRange()
        {
            string debugRangeFinderId = Tools.RandomString(5);
            
            lock (Monitor)
            {

                LogWrapper.Logger.Debug("Entered SDONR NextRange Lock Area {0}", debugRangeFinderId);

                LogWrapper.Logger.Debug("Looking for available range.... there are " + RsColl.ToDoRanges.Count + " to choose from (THERE SHOULD BE > 0 UNLESS DOWNLOAD IS DONE)",
                    debugKey);

                // 'clean out' the list of rd's, to get precise available range
                CleanOutDeadChunks();

                LogWrapper.Logger.Debug("Looking from a list of {0} ranges and comparing against {1} current downloads as children of this MPD {2}"
                    , RsColl.ToDoRanges.Count
                    , _downloads.Count
                    , GetDebugId()
                    , debugKey
                    );

                
                
                DownloadRange nextRange = null;
                try
                {
                    // Ranges built for each child that is not Cancelled, used by the containment
                    // test in the selection below.
                    var alreadyTakenRanges = new List<DownloadRange>();
                    foreach (ResumingDownload rdAlreadyTaken in _downloads)
                    {
                        if (rdAlreadyTaken.State != DownloadState.Cancelled)
                        {
                            var takenRange = new DownloadRange(rdAlreadyTaken.Offset, (long)rdAlreadyTaken.GetMaxReadBytes());
                            alreadyTakenRanges.Add(takenRange);
                            
                            LogWrapper.Logger.Debug("{1}  Should be avoiding {0} from {2}", rdAlreadyTaken.Offset, debugRangeFinderId, rdAlreadyTaken.GetDebugId());
                        }

                    }

                        // A range qualifies only if no child's current range collides with it and
                        // it holds none of the taken ranges. On any exception the result is
                        // treated as none found.
                        nextRange = RsColl.ToDoRanges.FirstOrDefault(
                        r =>
                            _downloads.Any(r2 => _downloadRangeHelper.RangesCollide(r, r2.GetCurrentRange())) == false 
                            && r.Length > 0
                            // there is a race condition for a simple test case where an RD is removed and added in less time than it takes for another thread to find a range and spawn a new rd... so just make sure 
                            // we don't choose a range that is the absolute same as one still in the _downloads coll (should be disposed/about to be disposed)
                            && alreadyTakenRanges.Any(p => p.Start >= r.Start && p.End <= r.End) == false  
                        );
                }
                catch (Exception ex)
                {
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
                        LogWrapper.Logger.Debug("FOUND RANGE from {0} and length of {1} bytes and debugRangeFinderId is {2}"
                            , nextRange.Start, nextRange.Length, debugRangeFinderId, debugKey);
                        // The new child covers exactly the chosen range's start and length.
                        ResumingDownload rd =
                            (ResumingDownload) _downloadBuilder.Build(Url, BufferSize, nextRange.Start, nextRange.Length, debugKey);

                        _downloads.Add(rd);
                        StartDownload(rd);
                    }

                }
                else
                {
                        LogWrapper.Logger.Debug("No download range available to choose from... there are {0} ToDoRanges at this time... if >0 then they are all currently being handled by a chunk, else download is done)",
                        RsColl.ToDoRanges.Count, debugKey);

                        int totalRangesWithDataNeedingToBeCollected = RsColl.ToDoRanges.Count(range => range.Length > 0);
                        LogWrapper.Logger.Debug("Number of ranges with Length > 0 is " + totalRangesWithDataNeedingToBeCollected + " and total ToDoRanges count is " + RsColl.ToDoRanges.Count, debugKey);

                }

            }

            LogWrapper.Logger.Debug("Exited NextRange Lock Area {0}", debugRangeFinderId);

            // No children and no ranges means every byte arrived, so state becomes Done and the
            // completion event is raised. The check repeats until it runs without an exception,
            // except one that a completion listener throws after Done is set.
            bool continueChecking = true;

            while (continueChecking)
            {
                try
                {
                    lock (Monitor)
                    {
                        if (!_downloads.Any())
                        {
                            if (RsColl.ToDoRanges.Count == 0)
                            {
                                LogWrapper.Logger.Debug("From MultiPartDOwnload asserting this download is complete due to 0 ToDoRanges and no items in RD 'downloads' collection");

                                state = DownloadState.Done;
                                OnDownloadCompleted(new DownloadEventArgs(this));
                            }
                        }

                    }

                    continueChecking = false;
                }
                catch (Exception)
                {
                    continueChecking = state != DownloadState.Done;
                }                
            } 
        }

        /// <summary>
        /// Done state, or an empty child list together with no ranges left, counts as finished even
        /// before StartDownloadOfNextRange sets Done.
        /// </summary>
        public bool IsFinished()
        {
            if (state == DownloadState.Done)
                return true;

            lock (Monitor)
            {
                if(!_downloads.Any() && RsColl.ToDoRanges.Count == 0)
                       return true;

            }
            return false;
        }

        private void DownloadDataReceived(DownloadDataReceivedEventArgs args)
        {
                var shouldPersistStatus = DateTimeOffset.UtcNow.Subtract(_lastPersistedStatus).TotalSeconds >= 3;

                long offset = args.Offset;
                int count = args.Count;
                
                byte[] data = args.Data;

            
                lock (AbstractDownload.Monitor)
                {

                        DownloadRange justDownloadedRange = new DownloadRange(offset, count);

                        try
                        {
                            DownloadRange matchingRange;
                            try
                            {
                                // Single throws for zero or several matches, both handled below as
                                // a collision.
                                matchingRange = RsColl.ToDoRanges
                                    .Single(items => _downloadRangeHelper.RangesCollide(items, justDownloadedRange));
                            }
                            catch (Exception ex)
                            {
                                LogWrapper.Logger.Debug(args.Download.GetDebugId() +  " was looking for a todoRange that matches the downloaded data from curr offset of {0} and total size of {1} bytes", offset, count);
                                LogWrapper.Logger.Debug(
                                    "Probably just now found no matching ranges to just downloaded range from offset {0} with byte count {1} of where only one was expected... " + ex.Message,
                                    offset, count);

                                RuntimeTrackingSingleton.Instance.CollisionCount++;

                                if (args?.Download != null)
                                {
                                    ResumingDownload rd = (ResumingDownload) args.Download;
                                    if (rd?.GetCurrentRange() != null)
                                    {
                                        LogWrapper.Logger.Debug(
                                            "Attempting to stop this RD which currently starts at " +
                                            rd.GetCurrentRange().Start);
                                    }

                                    RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.NotOneRange);

                                    // Kills the sending child's inner download so a block that
                                    // fits no single range is not reported as progress.
                                    rd?.GetSimpleDownload()?.Kill();
                                }

                                // Leaving here also skips forwarding the block at the end of the
                                // method.
                                return;

                            }

                            RsColl.ToDoRanges.Remove(matchingRange);

                            List<DownloadRange> subsetOfNeedingToDoRange =
                                _downloadRangeHelper.RangeDifference(matchingRange, justDownloadedRange);

                            if (subsetOfNeedingToDoRange?.Count > 0)
                            {
                                RsColl.ToDoRanges.AddRange(subsetOfNeedingToDoRange);
                            }

                            if (shouldPersistStatus && !RuntimeTrackingSingleton.Instance.GetPersistLockStatus())
                            {
                                PersistResumeStatusToTrackerFile();

                            }

                        }
                        catch (Exception ex)
                        {
                            // Other failures are logged, and the block is still forwarded to
                            // listeners.
                            LogWrapper.Logger.Error("Found Exception in MPD.DownloadDataReceived: " + ex);
                        }

                }
            
                // Re-raises the block with this object as the source, outside the lock.
                OnDataReceived(new DownloadDataReceivedEventArgs(this, data, offset, count));

        }




        /// <summary>
        /// FileMode.Create truncates any existing tracker file, then the whole collection is
        /// written with BinaryFormatter. Only IOException is caught and turned into false; other
        /// exceptions reach the caller. debugHash is only logged.
        /// </summary>
        public bool PersistResumeStatusToTrackerFile(bool sendMessage = false, string debugHash = "")
        {
            lock (AbstractDownload.Monitor)
            {

                try
                {
                    using (Stream trackerFileStream = File.Open(_trackerFile.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        var serializer = new BinaryFormatter();
                        serializer.Serialize(trackerFileStream, RsColl);
                        _lastPersistedStatus = DateTimeOffset.UtcNow;
                        LogWrapper.Logger.Debug("SUCCEEDED to persist file with respawn count of " + RsColl.RespawnCount +
                                                ", and lastDoneFileProcessed is " + RsColl.LastChunkFileProcessed.ToString() + " and cutoff hash is " + debugHash + " and bytes added to hh is  " + RsColl.Hh.totalBytesAdded);
                        return true;
                    }

                }
                catch (IOException ex)
                {

                    LogWrapper.Logger.Error("FAILED to persist file with respawn count of " + RsColl.RespawnCount + " - " + ex, debugKey);
                    return false;
                }

            }
        }

        /// <summary>
        /// Use this within a constructor when explicitly opening up the tracker file
        /// </summary>
        /// <returns></returns>
        private ResumeStatusCollection GetStatusCollectionFromTrackerFile()
        {
            // Up to five attempts, 500 ms apart. Success raises RespawnCount on the loaded copy,
            // kept only once saved again. After five failures it returns a fresh collection with
            // an empty range list.
            for (int i = 0; i < 5; i++)
            {
                try
                {

                    using (Stream trackerFileStream = File.Open(_trackerFile.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        BinaryFormatter bFormatter = new BinaryFormatter();
                        ResumeStatusCollection rsCollRetrieved = (ResumeStatusCollection)bFormatter.Deserialize(trackerFileStream);
                        rsCollRetrieved.RespawnCount++;
                        LogWrapper.Logger.Debug("SUCCEEDED in opening file... respawn count is " + rsCollRetrieved.RespawnCount);

                        return rsCollRetrieved;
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
        /// Same five attempts as the instance reader. It also logs the done-file indexes, which
        /// triggers the disk scan for .done files. After five failures it returns null instead of a
        /// fresh collection.
        /// </summary>
        public static ResumeStatusCollection GetStatusCollectionFromTrackerFile(string file)
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {

                    using (Stream trackerFileStream = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {


                        BinaryFormatter bFormatter = new BinaryFormatter();
                        ResumeStatusCollection rsCollRetrieved = (ResumeStatusCollection) bFormatter.Deserialize(trackerFileStream);
                        rsCollRetrieved.RespawnCount++;
                        LogWrapper.Logger.Debug("SUCCEEDED in opening file... (respawn count is " + rsCollRetrieved.RespawnCount);
                        LogWrapper.Logger.Debug("LastChunk File Processed: " + rsCollRetrieved.LastChunkFileProcessed);

                        foreach (int doneFileIndex in rsCollRetrieved.GetFileIndexesMovedToDone())
                        {
                            
                            LogWrapper.Logger.Debug("File(s) (supposedly) moved to done: " + doneFileIndex);
                        }
                        
                        
                        return rsCollRetrieved;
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
        /// Orders ranges by End ascending; for ranges that do not overlap this is also start order.
        /// </summary>
        private class DownloadRangeSort : IComparer<DownloadRange>
        {
            public int Compare(DownloadRange c1, DownloadRange c2)
            {
                return c1.End.CompareTo(c2.End);
            }
        }

        /// <summary>
        /// Removes the finished child and immediately looks for the next free range.
        /// StartDownloadOfNextRange takes Monitor again, which the re-entrant lock allows.
        /// </summary>
        private void downloadCompleted(DownloadEventArgs args)
        {
            lock (AbstractDownload.Monitor)
            {

                ResumingDownload rd = (ResumingDownload)args.Download;

                _downloads.Remove(rd);
                StartDownloadOfNextRange();

            }
        
        }

        /// <summary>
        /// Starts a replacement only when recent connection errors are below the limit. The
        /// cancelled child is not removed here; StartDownloadOfNextRange clears dead children
        /// first.
        /// </summary>
        private void downloadCancelled(DownloadCancelledEventArgs args)
        {
            if (!RuntimeTrackingSingleton.Instance.MoreThanMaxConnectionErrorsInXSeconds(0,1))
            {
                LogWrapper.Logger.Debug("MPD {0} Starting up download of a next range due to close of " + args.Download.GetDebugId(), GetDebugId());
                StartDownloadOfNextRange();
            }
            else
                LogWrapper.Logger.Debug("MPD {0} NOT Starting up download of a next range due to close of " + args.Download.GetDebugId(), GetDebugId() + " because there have been too many connection errors in the last second.");
        }
    }
}
