/*
 * Holds process-wide download tracking state in one shared instance: the latest debug event and
 * the distinct events seen, a persist flag, recent connection-error times and a debug counter. The
 * persist flag and the error queue are guarded by the Monitor object. Lock and Unlock are a
 * separate spin flag for callers to hold around their own work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Calnevel.Downloader.Business.Observer;

public class RuntimeTrackingSingleton
{
    public enum DebugEvent
    {
        NotOneRange,
        HashMismatch,
        PartHashMismatch,
        Unhandled,
        RealtimeHashMismatch,
        SampleFileMissing,
        Other,
        InsufficientDiskSpace,
        UnAssimilatedFiles,
        FailedToRenameFileToDone,
        DoneConditionNotMet,
        FileLengthSeemsTooLow,
        SimpleDownloadError,
        ReturnedZeroForFileSize,
        NumbersWentBad,
        BadFileSize,
        MaxReadBytesSetToZero,
        FileOrFilesTooSmall,
        HashEvent,
        ConcatThreadFail,
        None
    }

    private DebugEvent _currError = DebugEvent.None;

    private readonly List<DebugEvent> _errorsCaptured = new List<DebugEvent>();
    public bool LoggedStartingSize = false;

    public Dictionary<int, string> WriteThreads = new Dictionary<int, string>();
    public const int NumOfFileChunks = 20;

    public string FullDownloadFileName;

    public string LastDownloadCheckRequest;

    public string LastDownloadCheckResponse;
    /// <summary>
    /// Guards _persistLock and the connection-error queue; it is separate from the _locked flag
    /// behind Lock and Unlock.
    /// </summary>
    protected readonly object Monitor = new object();

    private readonly Random _rnd = new Random();
    private bool _persistLock = false;

    public int CollisionCount = 0;

    private readonly Queue<DateTimeOffset> _connectionErrorTimestamps;

    private static RuntimeTrackingSingleton _instance;

    public string LastResolvedRemoteHostIpForLoggingPurposes;
    public bool LoggedPragmaHeadersForInfoOnly = false;

    private int _risingCounter = 0;
    private int _locked;

    public bool GetPersistLockStatus()
    {
        return _persistLock;
    }

    // true means it worked or was rendered irrelevant.
    public bool SetPersistLock(bool state)
    {
        lock (Monitor)
        {
            if ((_persistLock == false) & (state == true))
            {
                _persistLock = true;
                return true;
            }

            if (state == false)
            {
                _persistLock = false;
                return true;
            }
        }

        return false;
    }

    public static bool ShouldNotTerminate(DebugEvent e)
    {
        // Seven events, None among them, count as non-terminating; every other value, such as
        // HashMismatch, gives false.
        return (e == DebugEvent.SimpleDownloadError) || (e == DebugEvent.NotOneRange) || (e == DebugEvent.None) || (e == DebugEvent.BadFileSize) || (e == DebugEvent.HashEvent) || (e == DebugEvent.PartHashMismatch) || (e == DebugEvent.MaxReadBytesSetToZero);
    }

    /// <summary>
    /// Records and logs each distinct event only the first time it is seen, but always makes the
    /// given event the current one, even a repeated one.
    /// </summary>
    public void SetEvent(DebugEvent c)
    {
        if (_errorsCaptured.Contains(c) == false)
        {
            _errorsCaptured.Add(c);

            LogWrapper.Logger.Debug("Event: " + c.ToString(), "", false);
        }

        _currError = c;
    }

    public DebugEvent GetError()
    {
        return _currError;
    }

    public static RuntimeTrackingSingleton Instance
    {
        get
        {
            if (_instance == null)
            {
                // Only the first instance stored by CompareExchange survives a race, so all
                // callers share one.
                Interlocked.CompareExchange(ref _instance, new RuntimeTrackingSingleton(), null);
            }

            return _instance;
        }
    }

    private RuntimeTrackingSingleton()
    {
        _connectionErrorTimestamps = new Queue<DateTimeOffset>();
    }

    public void RegisterConnectionError()
    {
        // Drops the oldest down to 10 and then adds, so the newest 11 timestamps are kept.
        lock (Monitor)
        {
            while (_connectionErrorTimestamps.Count > 10)
            {
                _connectionErrorTimestamps.Dequeue();
            }
            _connectionErrorTimestamps.Enqueue(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Copies the queue under the monitor, then counts outside it how many times are younger than
    /// the window, returning true once the count passes maxErrors. With maxErrors 3 and seconds 5,
    /// four errors in the last five seconds give true. At most 11 times are kept, so a maxErrors of
    /// 11 or more always gives false.
    /// </summary>
    public bool MoreThanMaxConnectionErrorsInXSeconds(int maxErrors, int seconds)
    {
        DateTimeOffset[] data;
        int byNow = 0;
        lock (Monitor)
        {
            data = _connectionErrorTimestamps.ToArray();
        }
        foreach (DateTimeOffset d in data)
        {
            TimeSpan ageSpan = DateTimeOffset.UtcNow.Subtract(d);
            if (ageSpan.TotalMilliseconds < seconds * 1000)
            {
                byNow++;
            }

            if (byNow > maxErrors)
            {
                return true;
            }
        }

        return false;
    }

    public int GetNextDebugCounterValue()
    {
        // Starts from 0, so the first call returns 1.
        _risingCounter++;
        return _risingCounter;
    }


    // Locking to make sure that parallel things don't acquire the same index
    public void Lock()
    {
        // CompareExchange claims the flag only when it is 0. The holder must call Unlock, which
        // clears the flag without checking which thread holds it.
        while (Interlocked.CompareExchange(ref _locked, 1, 0) != 0)
        {
            Thread.Sleep(_rnd.Next(1, 15));
        }
    }

    public void Unlock() // Unlock shared resource to allow other threads to use
    {
        Interlocked.Exchange(ref _locked, 0);
    }
}
