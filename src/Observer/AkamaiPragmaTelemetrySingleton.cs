/*
 * Counts observed cache status codes per handler key and reports them as raw counts, fractions or
 * percentages, using one process-wide instance reached through Instance. Every read or change of
 * the nested count table happens between Lock and Unlock. These share one spin flag, so a call
 * waits while another thread is inside any of these methods. The constants give the header name
 * and value to send with a request, and the response header name expected back.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Calnevel.Downloader.Business.Observer;

public class DownloadDataSample
{
    public DateTimeOffset Timestamp { get; set; }
    public int Count { get; set; }
}
public class AkamaiPragmaTelemetrySingleton
{
    private static AkamaiPragmaTelemetrySingleton instance;
    public const string PragmaHttpHeaderName = "Pragma";
    public const string PragmaHttpHeaderValue = "akamai-x-cache-on,akamai-x-cache-remote-on,akamai-x-check-cacheable,akamai-x-get-cache-key,akamai-x-get-ssl-client-session-id,akamai-x-get-true-cache-key,akamai-x-get-request-id";
    public const string ExpectedReturnHeaderNameFromAkamai = "X-CACHE";
    public string latestAddedChunkId;
    public int addedChunks = 0;

    /// <summary>
    /// Maps a handler key to a table of how many times each cache status code was seen for it. An
    /// inner table is created in the same locked step as its first count, so no stored inner table
    /// is empty.
    /// </summary>
    Dictionary<string, Dictionary<AkamaiCacheResponse, long>> downloads;

    Random rnd = new Random();
    private int locked = 0; // Used by locking mechanism; 1 while held
    private AkamaiPragmaTelemetrySingleton()
    {
        downloads = new Dictionary<string, Dictionary<AkamaiCacheResponse, long>>();
    }

    public static AkamaiPragmaTelemetrySingleton Instance
    {
        get
        {
            if (instance == null)
            {
                // If two threads race here, each may build an instance, but CompareExchange stores
                // only the first, so every caller gets the same one.
                Interlocked.CompareExchange(ref instance, new AkamaiPragmaTelemetrySingleton(), null);
            }
            return instance;
        }
    }

    /// <summary>
    /// Creates the key's inner table on first use, then adds one to the code's count, starting it
    /// at 1.
    /// </summary>
    public void AddObservedAkamaiCode(AkamaiCacheResponse code, string cacheHandlerKey)
    {
        Lock();

        Dictionary<AkamaiCacheResponse, long> codeCounts;
        if (downloads.ContainsKey(cacheHandlerKey))
        {
            codeCounts = downloads[cacheHandlerKey];
        }
        else
        {
            codeCounts = new Dictionary<AkamaiCacheResponse, long>();
            downloads.Add(cacheHandlerKey, codeCounts);
        }
        LogWrapper.Logger.Info("RECEIVED AKAMAI CACHE STATUS: " + code.ToString());
        if (codeCounts.ContainsKey(code))
        {
            codeCounts[code] += 1;
        }
        else
        {
            codeCounts.Add(code, 1);
        }
        Unlock();
    }

    public Dictionary<AkamaiCacheResponse, long> GetObservedAkamaiCodes(string chunkHandlerKey)
    {
        Lock();
        if (downloads.ContainsKey(chunkHandlerKey))
        {
            // Returns the stored inner table itself, so counts added later under this key show up
            // in it.
            var r = downloads[chunkHandlerKey];
            Unlock();
            return r;
        }
        Unlock();
        return new Dictionary<AkamaiCacheResponse, long>();
    }

    /// <summary>
    /// Sums the key's counts, then divides each count by the sum: two codes counted 3 and 1 give a
    /// total of 4 and fractions 0.75 and 0.25. An unknown key gives an empty result, and the sum is
    /// at least 1 whenever an inner table exists.
    /// </summary>
    public Dictionary<AkamaiCacheResponse, double> GetObservedAkamaiCodePercentages(string chunkHandlerKey)
    {
        var responses = new Dictionary<AkamaiCacheResponse, double>();
        Dictionary<AkamaiCacheResponse, long> relevantItem = null;
        Lock();
        try
        {
            if (downloads.ContainsKey(chunkHandlerKey))
            {
                relevantItem = downloads[chunkHandlerKey];
            }

            if (relevantItem != null)
            {
                long total = 0;
                foreach (AkamaiCacheResponse k in relevantItem.Keys)
                {
                    total += relevantItem[k];
                }

                foreach (AkamaiCacheResponse k in relevantItem.Keys)
                {
                    double p = (double)relevantItem[k] / total;
                    responses.Add(k, p);
                }
            }
            Unlock();
        }
        catch (Exception e)
        {
            Unlock();
        }

        return responses;
    }

    public Dictionary<string, double> GetObservedAkamaiCodePercentagesStrings(string chunkHandlerKey)
    {
        var responses = new Dictionary<string, double>();
        Dictionary<AkamaiCacheResponse, long> relevantItem = null;
        Lock();
        try
        {
            if (downloads.ContainsKey(chunkHandlerKey))
            {
                relevantItem = downloads[chunkHandlerKey];
            }

            if (relevantItem != null)
            {
                long total = 0;
                foreach (AkamaiCacheResponse k in relevantItem.Keys)
                {
                    total += relevantItem[k];
                }

                foreach (AkamaiCacheResponse k in relevantItem.Keys)
                {
                    double p = (double)relevantItem[k] / total;
                    // Gives the same fractions as GetObservedAkamaiCodePercentages, scaled to
                    // 0–100 and keyed by the code's name, so counts 3 and 1 give 75 and 25.
                    responses.Add(k.ToString(), p * 100);
                }
            }
            Unlock();
        }
        catch (Exception e)
        {
            Unlock();
        }

        return responses;
    }

    public void ClearAllData()
    {
        Lock();
        downloads.Clear();
        Unlock();
    }

    /// <summary>
    /// Drops only this key's counts; an unknown key changes nothing.
    /// </summary>
    public void ClearAllData(string chunkHandlerKey)
    {
        Lock();
        try
        {
            if (downloads.ContainsKey(chunkHandlerKey))
            {
                downloads.Remove(chunkHandlerKey);
            }
        }
        catch (Exception e)
        {
        }

        // Sits after the catch so the flag is cleared whether or not the removal threw.
        Unlock();
    }
    /// <summary>
    /// Waits in random 1 to 14 ms sleeps until the flag is clear, then sets it in the same step.
    /// </summary>
    public void Lock()
    {
        // CompareExchange sets the flag to 1 only if it reads 0, so one waiting thread wins each
        // release. The lock is not reentrant: a second Lock on the holding thread waits forever.
        while (Interlocked.CompareExchange(ref locked, 1, 0) != 0)
        {
            Thread.Sleep(rnd.Next(1, 15));
        }
    }

    public void Unlock() // Unlock shared resource to allow other threads to use
    {
        Interlocked.Exchange(ref locked, 0);
    }
}
