/*
 * Saves a multi-part download to disk as one part file per byte range, named after the target file
 * with the part index appended. Once attached to a download it subscribes to that download's
 * events. Each received chunk's absolute offset is mapped to a part index and an offset within
 * that part, and the chunk is written through a stream for that part that is opened on first use.
 * A write that reaches or passes a part's end closes the part, trims any excess and renames it
 * with a .done suffix, recording the index in the download's shared done set. Completion, stop,
 * cancel and Dispose close every open stream, and slow closes are counted to report sluggish IO.
 */
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Calnevel.Downloader.Business.Contract.Utilities;

namespace Calnevel.Downloader.Business.Observer
{
    public class DownloadToFileSaver : AbstractDownloadObserver
    {
        /// <summary>
        /// One stream slot per part index, filled by OpenFileIfNecessary and emptied by CloseFile;
        /// part indexes from the ranges are used directly as slot indexes, so the range count must
        /// not exceed NumOfFileChunks.
        /// </summary>
        readonly FileStream[] _fileStreams = new FileStream[RuntimeTrackingSingleton.NumOfFileChunks];

        /// <summary>
        /// Its full path is the base name of every part file: a target of movie.iso gives parts
        /// movie.iso.0, movie.iso.1 and finished parts movie.iso.0.done.
        /// </summary>
        readonly FileInfo _mainFile;

        /// <summary>
        /// Counts closes that took longer than SLUGGISH_THRESHOLD; incremented with Interlocked
        /// because CloseFile can be reached from several event handlers.
        /// </summary>
        int _sluggishCounter = 0;

        /// <summary>
        /// Close duration in milliseconds above which a close counts as sluggish.
        /// </summary>
        readonly int SLUGGISH_THRESHOLD = 5000;

        readonly int SLUGGISH_COUNT_BARRIER = 2;

        public DownloadToFileSaver(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("filename");
            }

            this._mainFile = new FileInfo(filename);
        }

        public DownloadToFileSaver(FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            this._mainFile = file;
        }

        /// <summary>
        /// Subscribes five handlers; OnDetach removes the same five, so a detached saver receives
        /// no further chunks or lifecycle events.
        /// </summary>
        protected override void OnAttach(IDownload download)
        {
            download.DownloadStarted += this.DownloadStarted;
            download.DownloadCancelled += this.DownloadCancelled;
            download.DownloadCompleted += this.DownloadCompleted;
            download.DownloadStopped += this.DownloadStopped;
            download.DataReceived += this.DownloadDataReceived;
        }

        protected override void OnDetach(IDownload download)
        {
            download.DownloadStarted -= this.DownloadStarted;
            download.DownloadCancelled -= this.DownloadCancelled;
            download.DownloadCompleted -= this.DownloadCompleted;
            download.DownloadStopped -= this.DownloadStopped;
            download.DataReceived -= this.DownloadDataReceived;
        }


        /// <summary>
        /// Opens the part file for fileNum only if its slot is empty, under Monitor so two writers
        /// cannot open it twice. minExistingFileSize is the in-part offset about to be written;
        /// when it is above zero a missing or shorter file is logged and flagged as
        /// FileOrFilesTooSmall, but the file is still opened or created.
        /// </summary>
        void OpenFileIfNecessary(int fileNum, long minExistingFileSize)
        {
            lock (this.Monitor)
            {
                if (_fileStreams[fileNum] == null)
                {
                    var filenameNewPositions = _mainFile.FullName + "." + fileNum;

                    var f = new FileInfo(filenameNewPositions);

                    if (minExistingFileSize > 0)
                    {
                        if (!f.Exists || f.Length < minExistingFileSize)
                        {
                            LogWrapper.Logger.Debug("Was looking for " + f.FullName + " to write data at offset " + minExistingFileSize + " but it either was not present (exists is " + f.Exists + " or its size of " + f.Length + " was not at least " + minExistingFileSize + " This COULD mean that a resume was attempted, but partial file that SHOULD have been in place was not present, perhaps deleted manually, or it's too small");

                            RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.FileOrFilesTooSmall);
                        }
                        else
                        {
                            LogWrapper.Logger.Debug("Found " + f.FullName + " to resume writing data at offset " + minExistingFileSize + " and its currnet size of " + f.Length + " is >= to that value");
                        }
                    }

                    // OpenOrCreate keeps existing bytes so resumed writes land beside earlier
                    // data, and FileShare.ReadWrite lets other handles to the same file be opened
                    // while this one stays open.
                    var stream = f.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    _fileStreams[fileNum] = stream;
                    LogWrapper.Logger.Debug("Just opened " + filenameNewPositions + " in DownloadToFileSaver");
                }
            }
        }

        /// <summary>
        /// Writes count bytes at offset within part fileNum, whose full size is fileLength;
        /// debugMessage is only logged. The stream is fetched under Monitor, then the stream's own
        /// lock is taken, so writes to one part are serialized while different parts can be written
        /// in parallel. The C# lock is reentrant, so the nested Monitor lock in OpenFileIfNecessary
        /// does not block.
        /// </summary>
        void WriteToPartFile(byte[] data, long offset, int count, int fileNum, long fileLength, string debugMessage)
        {
            FileStream fs = null;

            lock (this.Monitor)
            {
                OpenFileIfNecessary(fileNum, offset);
                fs = _fileStreams[fileNum];
            }

            if (fs == null)
            {
                return;
            }

            // Check if this is the final part of the file...  if so, close
            lock (fs)
            {
                try
                {
                    // Position is set on every write because each chunk carries its own offset and
                    // the stream is shared by every writer of this part.
                    fs.Position = offset;
                    fs.Write(data, 0, count);
                }
                catch (Exception)
                {
                    LogWrapper.Logger.Debug("ERROR... filenum was " + fileNum + ", offset was " + offset);
                    LogWrapper.Logger.Debug("How the numbers we have were derived: " + debugMessage);
                    throw;
                }

                var pathNotMovedFile = fs.Name;
                var pathDoneFile = fs.Name + ".done";
             
                // A write ending exactly at fileLength completes the part: with fileLength 2000,
                // offset 1500 and count 500, 1500 + 500 = 2000.
                if (offset + count == fileLength)
                {
                    try
                    {
                        lock (this.Monitor)
                        {
                            // The stream must be closed before the file can be moved.
                            CloseFile(fileNum);

                            // Another part of the download may already have moved this file to done.
                            if (AttachedMultiPartDownload.RsColl.GetFileIndexesMovedToDone().Contains(fileNum))
                            {
                                LogWrapper.Logger.Debug("NOT renaming {0} to {1} because looks like that already took place.  Deleting the file that was probably JUST NOW CREATED by this process", pathNotMovedFile, pathDoneFile);
                                // A write for this part arriving after its rename reopens the
                                // plain part name through OpenFileIfNecessary and creates a new
                                // file; it is removed because renaming it would collide with the
                                // existing .done file.
                                if (File.Exists(pathNotMovedFile))
                                {
                                    try
                                    {
                                        File.Delete(pathNotMovedFile);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWrapper.Logger.Debug("failed to delete {0} " + ex.Message, pathNotMovedFile);
                                    }
                                }
                            }
                            else
                            {
                                // Renaming and recording the index happen together under Monitor,
                                // so a later finisher of the same part sees the index and deletes
                                // instead of renaming.
                                File.Move(pathNotMovedFile, pathDoneFile);

                                AttachedMultiPartDownload.RsColl.AddFileIndexToDoneFiles(fileNum);
                            }
                        }

                        LogWrapper.Logger.Debug("Just renamed {0} to {1}", pathNotMovedFile, pathDoneFile);
                    }
                    catch (Exception ex)
                    {
                        LogWrapper.Logger.Debug("Just attempted to rename {0} to {1} and failed.... " + ex.Message, pathNotMovedFile, pathDoneFile);

                        // Every range is logged so the failure can be matched to the part layout
                        // before FailedToRenameFileToDone is flagged and the exception rethrown.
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
                    // A write that runs past the part's end, such as offset 1800 and count 500
                    // with fileLength 2000, leaves 300 extra bytes; the part is closed, cut back
                    // to fileLength and then finished like a complete part.
                    LogWrapper.Logger.Debug(pathNotMovedFile + " position of " + offset + "+" + count + " is greater than flieLength of " + fileLength);
                    try
                    {
                        CloseFile(fileNum);

                        var f = new FileInfo(pathNotMovedFile);
                        if (f.Length > fileLength)
                        {
                            // A separate stream is opened only to truncate; SetLength to
                            // fileLength drops the bytes past the part's end.
                            using (var resizeStream = new FileStream(pathNotMovedFile, FileMode.OpenOrCreate))
                            {
                                try
                                {
                                    LogWrapper.Logger.Debug("How the numbers we have were derived: " + debugMessage);
                                    LogWrapper.Logger.Debug("ATTEMPTING NOW to set " + pathNotMovedFile + " which is " + f.Length + " to " + fileLength + ".  as per fs the length is " + resizeStream.Length);
                                    resizeStream.SetLength(fileLength);
                                }
                                catch(Exception ex)
                                {
                                    LogWrapper.Logger.Debug("Failed to set " + pathNotMovedFile + " length to " + fileLength + " from " + f.Length + ": " + ex.Message); 
                                    
                                    for (int i = 0; i < AttachedMultiPartDownload.GetPartialFilesRanges().Length; i++)
                                    {
                                        LogWrapper.Logger.Debug("Static range " + i + ": " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start + " - " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].End);
                                    }

                                    LogWrapper.Logger.Debug("CHECKING whether file seems OK....");

                                    // After a failed SetLength the file's actual size decides the
                                    // outcome: if it already equals fileLength the failure is
                                    // ignored and the part is still renamed, otherwise the throw
                                    // below is caught and replaced by the original SetLength
                                    // exception.
                                    try
                                    {
                                        var fNow = new FileInfo(pathNotMovedFile); 

                                        if (fNow.Length != fileLength)
                                        {
                                            LogWrapper.Logger.Debug("LOOKS NOT GOOD SIZE IS " + fNow.Length + " but should be " + fileLength);
                                            throw;
                                        }
                                        else
                                        {
                                            LogWrapper.Logger.Debug("LOOKS GOOD SIZE IS " + fNow.Length);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        throw ex;
                                    }                                   
                                }
                            }
                        }

                        // As in the branch above, under Monitor, a part already recorded as done is
                        // deleted instead of renamed, and a rename is recorded.
                        lock (this.Monitor)
                        {
                            if (AttachedMultiPartDownload.RsColl.GetFileIndexesMovedToDone().Contains(fileNum))
                            {
                                File.Delete(pathNotMovedFile);
                            }
                            else
                            {
                                File.Move(pathNotMovedFile, pathDoneFile);
                                AttachedMultiPartDownload.RsColl.AddFileIndexToDoneFiles(fileNum);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while trimming, renaming or deleting is logged with the
                        // current size, flagged as FailedToRenameFileToDone and rethrown.
                        LogWrapper.Logger.Debug(ex.Message);
                        var f = new FileInfo(pathNotMovedFile);
                        LogWrapper.Logger.Debug("Failed to set " + pathNotMovedFile + " length to " + fileLength + " " + ex.Message + " ON THAT NOTE the CURRENT file size is " + f.Length);

                        RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.FailedToRenameFileToDone);

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Visits every slot; CloseFile skips slots that are already empty.
        /// </summary>
        void CloseFiles()
        {
            for (int i = 0; i < _fileStreams.Length; i++)
            {
                CloseFile(i);
            }
        }

        /// <summary>
        /// The slot is cleared under Monitor so only one caller receives the stream, and the close
        /// runs after that block, so when the caller holds no Monitor lock a slow close does not
        /// hold up other parts. A close of 6000 ms exceeds SLUGGISH_THRESHOLD and adds one to the
        /// sluggish count.
        /// </summary>
        void CloseFile(int index)
        {
            FileStream fs = null;

            lock (this.Monitor)
            {
                fs = _fileStreams[index];
                _fileStreams[index] = null;
            }

            if (fs != null)
            {
                var sw = new Stopwatch();
                sw.Start();
                fs.Close();
                fs.Dispose();
                sw.Stop();
                LogWrapper.Logger.Debug(string.Format("DownloadToFileSaver: CloseFile index: {0} time: {1}", index, sw.ElapsedMilliseconds));

                if (sw.ElapsedMilliseconds > SLUGGISH_THRESHOLD)
                {
                    Interlocked.Increment(ref _sluggishCounter);

                    LogWrapper.Logger.Warn("Sluggish IO detected. File name: " + fs.Name);
                }
            }
        }

        /// <summary>
        /// Maps an absolute range start to its part file and in-part offset, then lowers the offset
        /// to what the file on disk supports, for resuming a range. origPartialFileStart returns
        /// the computed in-part offset, newPartialFileStart the offset to resume from and
        /// partFileName the part's path; a rangeStart outside every range throws.
        /// </summary>
        public void GetModifiedRangeAndFileNameIfNeeded(long rangeStart, ref long origPartialFileStart, ref long newPartialFileStart, ref string partFileName)
        {
            int fileNum = -1;
            long fileLength = -1;
            string howWeGotTheNumbers = "";

            // origPartialFileStart receives the offset within the part, and newPartialFileStart
            // starts from it.
            origPartialFileStart = rangeStart;

            GetFileNumAndOffsetAndFileLength(
                ref origPartialFileStart,
                ref fileNum,
                ref fileLength,
                ref howWeGotTheNumbers);

            newPartialFileStart = origPartialFileStart;

            partFileName = _mainFile.FullName + "." + fileNum;

            // An in-part offset of 0 needs no file check, since the part starts from its
            // beginning.
            if (newPartialFileStart == 0)
            {
                return;
            }

            // If the part file is missing, the range restarts at 0. If the file is shorter than
            // the offset within the part, it resumes at the file's length: an offset of 5000 with
            // a 1200-byte file gives 1200.
            var fileInfo = new FileInfo(partFileName);

            if (fileInfo.Exists == false)
            {
                if (origPartialFileStart > 0)
                {
                    newPartialFileStart = 0; 

                    return;
                }
            }

            if (fileInfo.Exists == true)
            {
                if (fileInfo.Length < origPartialFileStart)
                {
                    newPartialFileStart = fileInfo.Length;
                }
            }
        }

        /// <summary>
        /// Finds the range whose inclusive Start..End holds the absolute offset and subtracts the
        /// summed Length of all earlier ranges. For ranges 0-999 with Length 1000 and 1000-2999,
        /// offset 1500 matches part 1, runningTotal is 1000, the returned offset is 500 and
        /// fileLength is 2999 - 1000 + 1 = 2000. When no range matches, an exception is thrown
        /// after the debug text is built.
        /// </summary>
        void GetFileNumAndOffsetAndFileLength(ref long offset, ref int fileNum, ref long fileLength, ref String howNumbersWereGot)
        {
            howNumbersWereGot += String.Format("Was asked to provide modified offset for {0}. ", offset);

            var foundIt = false;

            long runningTotal = 0;

            var totalRanges = AttachedMultiPartDownload.GetPartialFilesRanges().Count();

            int i = 0;

            for (; i < totalRanges; i++)
            {
                // runningTotal is updated before the test, so on a match at i it holds the lengths
                // of ranges 0 through i-1 only.
                if (i > 0)
                {
                    runningTotal += AttachedMultiPartDownload.GetPartialFilesRanges()[i - 1].Length;
                }

                if (offset <= AttachedMultiPartDownload.GetPartialFilesRanges()[i].End
                    && offset >= AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start)
                {
                    foundIt = true;

                    howNumbersWereGot += String.Format(" FOUND MATCH with file {0} since it starts at overall offset {1} and ends at {2} ", i, AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start, AttachedMultiPartDownload.GetPartialFilesRanges()[i].End);

                    fileNum = i;
                    fileLength = AttachedMultiPartDownload.GetPartialFilesRanges()[i].End -
                                 AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start + 1;
                    break;
                }
            }

            offset = offset - runningTotal;

            howNumbersWereGot += String.Format(" Decided it was file {0}... since file {0} starts at {1}, we subtracted {1} from {0} to get {2}", i, runningTotal, offset);

            var sb = new System.Text.StringBuilder();

            for (i = 0; i < AttachedMultiPartDownload.GetPartialFilesRanges().Length; i++)
            {
                sb.Append("\nStatic Range " + i + " = " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].Start + " - " + AttachedMultiPartDownload.GetPartialFilesRanges()[i].End);
            }

            howNumbersWereGot += sb.ToString();

            if (!foundIt)
            {
                throw new Exception("Couldn't find matching fileNum/offset for offset " + offset);
            }
        }


        /// <summary>
        /// Converts each chunk's absolute offset into a part and in-part offset, writes it, and
        /// records which thread last wrote each part. howIGotNums starts as null, which string
        /// concatenation treats as empty.
        /// </summary>
        void DownloadDataReceived(DownloadDataReceivedEventArgs args)
        {
            int fileNum = -1;
            var offset = args.Offset;
            long fileLength = 0;
            string howIGotNums = null;

            GetFileNumAndOffsetAndFileLength(
                ref offset, 
                ref fileNum,
                ref fileLength,
                ref howIGotNums);

            try
            {
                WriteToPartFile(
                    args.Data,
                    offset,
                    args.Count,
                    fileNum,
                    fileLength,
                    howIGotNums);

                // Stamps the part with the writing thread's name and UTC time; the catch below
                // reads this back to log the last successful writer of a failing part.
                RuntimeTrackingSingleton.Instance.WriteThreads[fileNum] = Thread.CurrentThread.Name + " " + DateTimeOffset.UtcNow;
            }
            catch(Exception ex)
            {
                string lastThread;
                RuntimeTrackingSingleton.Instance.WriteThreads.TryGetValue(fileNum, out lastThread);
                LogWrapper.Logger.Debug("There was an error writing to index {0} ... last successful thread that wrote to this file -> {1} - " + ex.Message + ex.StackTrace, fileNum, lastThread);
                throw;
            }
        }

        /// <summary>
        /// Nothing is prepared at start; streams are opened on the first chunk for each part.
        /// </summary>
        void DownloadStarted(DownloadStartedEventArgs args)
        {
        }

        /// <summary>
        /// Completion, stop and cancel all close every open part stream; parts that never reached
        /// their end keep their plain name.
        /// </summary>
        void DownloadCompleted(DownloadEventArgs args)
        {
            CloseFiles();
        }

        void DownloadStopped(DownloadEventArgs args)
        {
            LogWrapper.Logger.Info("Download was stopped, probably cancelled manually by user");
            CloseFiles();
        }

        void DownloadCancelled(DownloadCancelledEventArgs args)
        {
            CloseFiles();
        }

        /// <summary>
        /// Streams are closed first so no part file stays open once the saver is disposed.
        /// </summary>
        public override void Dispose()
        {
            CloseFiles();
            base.Dispose();
        }

        /// <summary>
        /// True once at least two closes each took more than 5000 ms; the counter is only ever
        /// incremented, so once true it stays true for this saver.
        /// </summary>
        public bool IsSluggishIODetected()
        {
            return _sluggishCounter >= SLUGGISH_COUNT_BARRIER;
        }
    }
}
