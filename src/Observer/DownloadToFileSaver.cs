/*
 * Saves a multi-part download to disk by writing each incoming chunk into its own numbered part
 * file next to the main file, named main file name plus "." plus the part number. Each
 * DataReceived event maps the chunk's overall offset to a part number and an offset inside that
 * part, using the download's partial-file ranges. The chunk is then written through a cached
 * FileStream. When a write reaches or passes the part's expected length, the stream is closed, the
 * file is trimmed if needed and renamed with a ".done" suffix. Completing, stopping, cancelling or
 * disposing closes every open stream, and slow closes are counted to flag sluggish disk IO.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Events;

namespace Calnevel.Downloader.Business.Observer
{
    public class DownloadToFileSaver : AbstractDownloadObserver
    {
        /// <summary>
        /// Milliseconds a single stream close may take before it counts as sluggish.
        /// </summary>
        private readonly int SLUGGISH_THRESHOLD = 5000;
        /// <summary>
        /// Number of sluggish closes at which IsSluggishIODetected starts returning true.
        /// </summary>
        private readonly int SLUGGISH_COUNT_BARRIER = 2;

        private readonly FileInfo _mainFile;

        /// <summary>
        /// Open part-file streams indexed by part number, so part numbers 0 to 19 can be held; a
        /// null slot means the part has no open stream. Slots are read and swapped under Monitor.
        /// </summary>
        private readonly FileStream[] _fileStreams = new FileStream[RuntimeTrackingSingleton.NumOfFileChunks];
        /// <summary>
        /// Changed with Interlocked because closes can run on several threads at once.
        /// </summary>
        private int _sluggishCounter;

        public DownloadToFileSaver(string filename)
        {
            if (string.IsNullOrEmpty(filename)) throw new ArgumentException("filename");
            _mainFile = new FileInfo(filename);
        }

        public DownloadToFileSaver(FileInfo file)
        {
            if (file == null) throw new ArgumentNullException("file");
            _mainFile = file;
        }

        /// <summary>
        /// Subscribes the same handlers that OnDetach removes, so the two must stay paired.
        /// </summary>
        protected override void OnAttach(IDownload download)
        {
            download.DownloadStarted += DownloadStarted;
            download.DownloadCancelled += DownloadCancelled;
            download.DownloadCompleted += DownloadCompleted;
            download.DownloadStopped += DownloadStopped;
            download.DataReceived += DownloadDataReceived;
        }

        protected override void OnDetach(IDownload download)
        {
            download.DownloadStarted -= DownloadStarted;
            download.DownloadCancelled -= DownloadCancelled;
            download.DownloadCompleted -= DownloadCompleted;
            download.DownloadStopped -= DownloadStopped;
            download.DataReceived -= DownloadDataReceived;
        }

        /// <summary>
        /// Opens and caches the stream for a part only if none is cached; the offset argument is
        /// used only to log whether a resumed part file is large enough to hold data at that
        /// offset. A missing or short file is logged and tracked but still opened, because
        /// OpenOrCreate creates or reuses it.
        /// </summary>
        private void OpenFileIfNecessary(int fileNum, long minExistingFileSize)
        {
            lock (this.Monitor)
            {
                if (_fileStreams[fileNum] == null)
                {
                    string partFileName = _mainFile.FullName + "." + fileNum;
                    FileInfo partFileInfo = new FileInfo(partFileName);
                    if (minExistingFileSize > 0)
                    {
                        if (!partFileInfo.Exists || partFileInfo.Length < minExistingFileSize)
                        {
                            LogWrapper.Logger.Debug("Was looking for " + partFileInfo.FullName + " to write data at offset " +
                                                    minExistingFileSize +
                                                    " but it either was not present (exists is " + partFileInfo.Exists +
                                                    " or its size of " + (partFileInfo.Exists ? partFileInfo.Length : 0) +
                                                    " was not at least " + minExistingFileSize +
                                                    " This COULD mean that a resume was attempted, but partial file that SHOULD have been in place was not present, perhaps deleted manually, or it's too small");

                            RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.FileOrFilesTooSmall);
                        }
                        else
                        {
                            LogWrapper.Logger.Debug("Found " + partFileInfo.FullName + " to resume writing data at offset " +
                                                    minExistingFileSize +
                                                    " and its currnet size of " + partFileInfo.Length +
                                                    " is >= to that value");
                        }
                    }
                    // FileShare.ReadWrite lets other handles reach the part file while this stream
                    // stays open across many chunks.
                    _fileStreams[fileNum] = partFileInfo.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    LogWrapper.Logger.Debug("Just opened " + partFileName + " in DownloadToFileSaver");
                }
            }
        }

        /// <summary>
        /// Writes one chunk at a part-relative offset, then checks whether the part is finished.
        /// For example, with fileLength 1000, a chunk at offset 900 with count 100 ends exactly at
        /// 1000, so the part is closed and renamed to ".done". A chunk ending at 1050 goes to the
        /// trim branch instead.
        /// </summary>
        private void WriteToPartFile(byte[] data, long offset, int count, int fileNum, long fileLength, string debugMessage)
        {
            FileStream thisFileStream = null;
            // Monitor is taken again inside OpenFileIfNecessary; .NET locks are re-entrant, so
            // this nesting does not deadlock.
            lock (this.Monitor)
            {
                OpenFileIfNecessary(fileNum, offset);
                thisFileStream = _fileStreams[fileNum];
            }

            if (thisFileStream == null) return;

            // Locks only this part's stream, so chunks for different parts can be written in
            // parallel while writes to the same part are serialized around Position and Write.
            lock (thisFileStream)
            {
                // A stop can close the stream after it was looked up; the block, already counted
                // as done by MultiPartDownload, is then written through a newly opened stream that
                // is closed again as the stop would have.
                if (!thisFileStream.CanWrite)
                {
                    WriteToPartFile(data, offset, count, fileNum, fileLength, debugMessage);
                    CloseFile(fileNum);
                    return;
                }
                try
                {
                    thisFileStream.Position = offset;
                    thisFileStream.Write(data, 0, count);
                }
                catch (Exception)
                {
                    LogWrapper.Logger.Debug("ERROR... filenum was " + fileNum + ", offset was " + offset);
                    LogWrapper.Logger.Debug("How the numbers we have were derived: " + debugMessage);
                    // Rethrown after logging so DownloadDataReceived can log the last good writer
                    // thread for this part.
                    throw;
                }

                string partFileName = thisFileStream.Name;
                string fileNameToMoveTo = partFileName + ".done";
                if (offset + count == fileLength)
                {
                    try
                    {

                        // The done-files check and the rename happen under Monitor, so two threads
                        // finishing the same part cannot both rename it.
                        lock (this.Monitor)
                        {
                            CloseFile(fileNum);
                            // If this part was already recorded as done, the plain part file that
                            // exists now is deleted instead of renamed, keeping the earlier
                            // ".done" file.
                            if (AttachedMultiPartDownload.RsColl.GetFileIndexesMovedToDone().Contains(fileNum))
                            {
                                LogWrapper.Logger.Debug("NOT renaming {0} to {1} because looks like that already took place.  Deleting the file that was probably JUST NOW CREATED by this process", partFileName, fileNameToMoveTo);
                                if (File.Exists(partFileName))
                                {
                                    try
                                    {
                                        File.Delete(partFileName);
                                    }
                                    catch (Exception exDel)
                                    {
                                        LogWrapper.Logger.Debug("failed to delete {0} " + exDel.Message, partFileName);
                                    }
                                }
                            }
                            else
                            {
                                // The index is recorded only after the move succeeds, so a failed
                                // move leaves the part unmarked.
                                File.Move(partFileName, fileNameToMoveTo);
                                AttachedMultiPartDownload.RsColl.AddFileIndexToDoneFiles(fileNum);
                            }
                        }
                        LogWrapper.Logger.Debug("Just renamed {0} to {1}", partFileName, fileNameToMoveTo);
                    }
                    catch (Exception ex)
                    {
                        LogWrapper.Logger.Debug("Just attempted to rename {0} to {1} and failed.... " + ex.Message, partFileName, fileNameToMoveTo);
                        // Dumps every range to the log so the failed rename can be matched against
                        // the offsets in use.
                        for (int i = 0; i < AttachedMultiPartDownload.GetPartialFilesRanges().Length; i++)
                        {
                            LogWrapper.Logger.Debug("Static range " + i + ": " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start + " - " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].End);
                        }
                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.FailedToRenameFileToDone);
                        throw;
                    }
                }
                else if (offset + count > fileLength)
                {
                    LogWrapper.Logger.Debug(partFileName + " position of " + offset + "+" + count + " is greater than flieLength of " + fileLength);
                    try
                    {
                        CloseFile(fileNum);
                        FileInfo fileInfo = new FileInfo(partFileName);
                        // Truncation is attempted only when the file on disk is longer than the
                        // expected length.
                        if (fileInfo.Length > fileLength)
                        {
                            // trim the file down to its expected length.
                            FileStream fileStream = new FileStream(partFileName, FileMode.OpenOrCreate);
                            try
                            {
                                LogWrapper.Logger.Debug("How the numbers we have were derived: " + debugMessage);
                                LogWrapper.Logger.Debug("ATTEMPTING NOW to set " + partFileName + " which is " + fileInfo.Length + " to " + fileLength + ".  as per fs the length is " + fileStream.Length);
                                fileStream.SetLength(fileLength);
                            }
                            catch (Exception exFs)
                            {
                                LogWrapper.Logger.Debug("Failed to set " + partFileName + " length to " + fileLength + " from " + fileInfo.Length + ": " + exFs.Message);
                                for (int i = 0; i < AttachedMultiPartDownload.GetPartialFilesRanges().Length; i++)
                                {
                                    LogWrapper.Logger.Debug("Static range " + i + ": " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start + " - " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].End);
                                }

                                // After a failed SetLength, the size on disk is re-read; an exact
                                // match is only logged, and any other size ends in exFs being
                                // thrown.
                                LogWrapper.Logger.Debug("CHECKING whether file seems OK....");
                                try
                                {
                                    FileInfo fi = new FileInfo(partFileName);
                                    if (fi.Length != fileLength)
                                    {
                                        LogWrapper.Logger.Debug("LOOKS NOT GOOD SIZE IS " + fi.Length + " but should be " + fileLength);
                                        throw;
                                    }
                                    else
                                    {
                                        LogWrapper.Logger.Debug("LOOKS GOOD SIZE IS " + fi.Length);
                                    }
                                }
                                catch (Exception)
                                {
                                    throw exFs;
                                }
                            }
                            finally
                            {
                                fileStream.Close();
                            }
                        }
                        // As in the branch above, under Monitor, a part already recorded as done is
                        // deleted instead of renamed, and a rename is recorded.
                        lock (this.Monitor)
                        {
                            if (AttachedMultiPartDownload.RsColl.GetFileIndexesMovedToDone().Contains(fileNum))
                            {
                                File.Delete(partFileName);
                            }
                            else
                            {
                                File.Move(partFileName, fileNameToMoveTo);
                                AttachedMultiPartDownload.RsColl.AddFileIndexToDoneFiles(fileNum);
                            }
                        }
                    }
                    catch (Exception exx)
                    {
                        LogWrapper.Logger.Debug(exx.Message);
                        FileInfo fileInfo = new FileInfo(partFileName);
                        LogWrapper.Logger.Debug("Failed to set " + partFileName + " length to " + fileLength + " " + exx.Message + " ON THAT NOTE the CURRENT file size is " + fileInfo.Length);
                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.FailedToRenameFileToDone);
                        throw;
                    }
                }
            }
        }

        private void CloseFiles()
        {
            for (int i = 0; i < _fileStreams.Length; i++)
            {
                CloseFile(i);
            }
        }

        /// <summary>
        /// The slot is cleared under Monitor before the slow close runs outside it, so other parts
        /// can keep opening and writing while this stream flushes. An empty slot is skipped, so
        /// repeated calls are harmless.
        /// </summary>
        private void CloseFile(int index)
        {
            FileStream fileStream = null;
            lock (this.Monitor)
            {
                fileStream = _fileStreams[index];
                _fileStreams[index] = null;
            }

            if (fileStream != null)
            {
                var watch = new Stopwatch();

                watch.Start();
                // Waits for a write to this part in progress, as WriteToPartFile holds the same lock.
                lock (fileStream)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
                watch.Stop();
                LogWrapper.Logger.Debug(String.Format("DownloadToFileSaver: CloseFile index: {0} time: {1}", index, watch.ElapsedMilliseconds));

                // Only a close slower than SLUGGISH_THRESHOLD raises the counter; close times are
                // logged either way.
                if (watch.ElapsedMilliseconds > this.SLUGGISH_THRESHOLD)
                {
                    Interlocked.Increment(ref this._sluggishCounter);
                    LogWrapper.Logger.Warn("Sluggish IO detected. File name: " + fileStream.Name);
                }
            }
        }

        // if no part file has yet been created or if this range is beyond what's in the part file then we may be able to help.
        public void GetModifiedRangeAndFileNameIfNeeded(long rangeStart, ref long origPartialFileStart, ref long newPartialFileStart, ref string partFileName)
        {
            int fileNum = -1;
            long fileLength = -1;

            string debugMsg = "";
            origPartialFileStart = rangeStart;
            this.GetFileNumAndOffsetAndFileLength(ref origPartialFileStart, ref fileNum, ref fileLength, ref debugMsg);
            newPartialFileStart = origPartialFileStart;

            partFileName = _mainFile.FullName + "." + fileNum;
            // A range starting at its part's start needs no adjustment, so the existing file is not checked.
            if (newPartialFileStart == 0) return;

            FileInfo partFileInfo = new FileInfo(partFileName);
            if (!partFileInfo.Exists && origPartialFileStart > 0)
            {
                // the partial file does not exist yet, so start it at index 0
                newPartialFileStart = 0;
            }
            else if (partFileInfo.Exists && partFileInfo.Length < origPartialFileStart)
            {
                // start writing at the end of what's already in the file
                newPartialFileStart = partFileInfo.Length;
            }
        }

        /// <summary>
        /// Finds the range holding the overall offset and rewrites offset in place to a position
        /// inside that part. It does this by subtracting the summed Length of all earlier ranges,
        /// accumulated while scanning. For example, if range 1 spans 1000 to 1999 and range 0 has
        /// Length 1000, an offset of 1500 gives part 1, offset 500, and fileLength 1999 - 1000 + 1
        /// = 1000.
        /// </summary>
        private void GetFileNumAndOffsetAndFileLength(ref long offset, ref int fileNum, ref long fileLength, ref string howNumbersWereGot)
        {
            howNumbersWereGot += String.Format("Was asked to provide modified offset for {0}. ", offset);
            bool foundMatch = false;
            long calcedOffset = 0;
            int rangeIndex = 0;
            for (; rangeIndex < AttachedMultiPartDownload.GetPartialFilesRanges().Count(); rangeIndex++)
            {
                if (rangeIndex > 0)
                {
                    // The Length of the previous range is added before the match test, so
                    // calcedOffset is the start of the current part in the concatenated file.
                    calcedOffset += AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex - 1].Length;
                }
                if (offset <= AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex].End && offset >= AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex].Start)
                {
                    foundMatch = true;
                    howNumbersWereGot += String.Format(" FOUND MATCH with file {0} since it starts at overall offset {1} and ends at {2} ", rangeIndex, AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex].Start, AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex].End);
                    fileNum = rangeIndex;
                    fileLength = AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex].End - AttachedMultiPartDownload.GetPartialFilesRanges()[rangeIndex].Start + 1;
                    break;
                }
            }
            // The offset is rewritten and the message built even when nothing matched, so the
            // exception below carries the adjusted value and the full range list.
            offset = offset - calcedOffset;
            howNumbersWereGot += String.Format(" Decided it was file {0}... since file {0} starts at {1}, we subtracted {1} from {0} to get {2}",
                rangeIndex, calcedOffset, offset);

            var staticRanges = new System.Text.StringBuilder();
            for (int i = 0; i < AttachedMultiPartDownload.GetPartialFilesRanges().Length; i++)
            {
                staticRanges.Append("\nStatic Range " + i + " = " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start + " - " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].End);
            }
            howNumbersWereGot += staticRanges.ToString();

            if (!foundMatch)
            {
                throw new Exception("Couldn't find matching fileNum/offset for offset " + offset);
            }
        }

        /// <summary>
        /// Handles one received chunk: maps its overall offset to a part and a local offset, writes
        /// it, and records which thread last wrote the part successfully.
        /// </summary>
        private void DownloadDataReceived(DownloadDataReceivedEventArgs args)
        {
            int fileNum = -1;
            long offset = args.Offset;
            long fileLength = 0;
            string debugMessage = null;
            this.GetFileNumAndOffsetAndFileLength(ref offset, ref fileNum, ref fileLength, ref debugMessage);


            try
            {
                WriteToPartFile(args.Data, offset, args.Count, fileNum, fileLength, debugMessage);
                // Stored only after a successful write, so the error log below names the last
                // thread that wrote this part without failing.
                RuntimeTrackingSingleton.Instance.WriteThreads[fileNum] = Thread.CurrentThread.Name + " " + DateTimeOffset.UtcNow.ToString();
            }
            catch (System.Exception exx)
            {
                string lastSuccessfulThread;
                RuntimeTrackingSingleton.Instance.WriteThreads.TryGetValue(fileNum, out lastSuccessfulThread);
                LogWrapper.Logger.Debug("There was an error writing to index {0} ... last successful thread that wrote to this file -> {1} - " + exx.Message + exx.StackTrace, fileNum, lastSuccessfulThread);

                throw;
            }
        }

        private void DownloadStarted(DownloadStartedEventArgs args)
        {
        }

        /// <summary>
        /// Completed, stopped and cancelled all close every stream, flushing pending data so the
        /// part files are complete on disk.
        /// </summary>
        private void DownloadCompleted(DownloadEventArgs args)
        {
            CloseFiles();
        }

        private void DownloadStopped(DownloadEventArgs args)
        {
            LogWrapper.Logger.Info("Download was stopped, probably cancelled manually by user");
            CloseFiles();
        }

        private void DownloadCancelled(DownloadCancelledEventArgs args)
        {
            CloseFiles();
        }

        /// <summary>
        /// Streams are closed before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            CloseFiles();

            base.Dispose();
        }

        /// <summary>
        /// True once at least SLUGGISH_COUNT_BARRIER closes have each taken longer than
        /// SLUGGISH_THRESHOLD milliseconds.
        /// </summary>
        public bool IsSluggishIODetected()
        {
            return this._sluggishCounter >= this.SLUGGISH_COUNT_BARRIER;
        }
    }
}
