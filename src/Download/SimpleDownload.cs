using System;
using System.Net;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Contract.Enums;
using Calnevel.Downloader.Business.Contract.Events;
using Calnevel.Downloader.Business.Contract.Exceptions;
using Calnevel.Downloader.Business.Observer;

namespace Calnevel.Downloader.Business.Download
{
    public class SimpleDownload : AbstractDownload
    {
        /// <summary>
        /// File position of the next chunk handed to listeners. OnStart resets it to Offset when
        /// the server supports resume, or to 0 when it does not, and each read advances it by the
        /// full read count.
        /// </summary>
        private long _currentOffset;

        /// <summary>
        /// Bytes read from this response so far. It is compared with MaxReadBytes to trim the last
        /// chunk and to detect completion.
        /// </summary>
        private long _sumOfBytesRead;

        /// <summary>
        /// Makes BindIpEndPoint1 log the server address only on its first call for this instance.
        /// </summary>
        private bool _alreadyCapturedIp;

        /// <summary>
        /// Set by Kill. The read loop tests it after each read and leaves without raising a data or
        /// completed event.
        /// </summary>
        private bool _die = false;

        public SimpleDownload(Uri url, int bufferSize, long offset, long maxReadBytes, IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker, string debugKey) : base(url, bufferSize, offset, maxReadBytes, requestBuilder, downloadChecker, debugKey, "SimpleDownload")
        {
        }

        /// <summary>
        /// Progress accessors read the fields without taking Monitor.
        /// </summary>
        public long GetCurrentOffset()
        {
            return this._currentOffset;
        }

        public long GetSumOfBytesRead()
        {
            return this._sumOfBytesRead;
        }


        /// <summary>
        /// Callback for the request's ServicePoint. On its first call for this instance it logs the
        /// remote address and returns remoteEndPoint. The log is at Info level if no address has
        /// yet been stored in RuntimeTrackingSingleton, and at Debug level otherwise. Later calls
        /// return null, which lets the framework choose the local endpoint itself. retryCount is
        /// not used.
        /// </summary>
        public IPEndPoint BindIpEndPoint1(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            if (_alreadyCapturedIp == false)
            {
                string hostIp = remoteEndPoint.ToString();
                _alreadyCapturedIp = true;

                if (RuntimeTrackingSingleton.Instance.LastResolvedRemoteHostIpForLoggingPurposes == null)
                {
                    LogWrapper.Logger.Info("IP Address of host: " + hostIp);
                    RuntimeTrackingSingleton.Instance.LastResolvedRemoteHostIpForLoggingPurposes = hostIp;
                }
                else
                {
                    LogWrapper.Logger.Debug("IP Address of host: " + hostIp);
                }
                return remoteEndPoint;
            }
            return null;
        }

        /// <summary>
        /// Only raises the flag: it changes no state and raises no event. The catch block in
        /// OnStart therefore follows it with Cancel.
        /// </summary>
        public void Kill()
        {
            _die = true;
        }

        protected override void OnStart()
        {
            try
            {
                // Captured once so the later comparison with the shared latest chunk id uses this
                // download's id.
                string debugId = GetDebugId();

                // With a positive MaxReadBytes the request gets an end argument of MaxReadBytes -
                // 1, e.g. 999 for a 1000-byte limit. With zero or less it asks from Offset onward
                // with no upper bound.
                HttpWebRequest request = (MaxReadBytes > 0) ? RequestBuilder.CreateRequest(Url, Offset, MaxReadBytes - 1) : RequestBuilder.CreateRequest(Url, Offset);

                // The callback is set on the ServicePoint, which the framework shares among
                // requests to the same scheme, host and port.
                request.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(BindIpEndPoint1);

                // Stored in a process-wide singleton, so a download started later overwrites it.
                // The check after the response then logs only for whichever download started last.
                AkamaiPragmaTelemetrySingleton.Instance.latestAddedChunkId = GetDebugId();

                // Asks the delivery network to return cache status, cache key and request id
                // headers; the X-Cache scan below reads them.
                request.Headers.Add(AkamaiPragmaTelemetrySingleton.PragmaHttpHeaderName, AkamaiPragmaTelemetrySingleton.PragmaHttpHeaderValue);

                // Reducing TIMEOUT To Attempt To Reduce Contention Issues When Opening Threads - see: http://stackoverflow.com/questions/2991186/httpwebrequest-simultaneous-requests-problem
                ServicePointManager.MaxServicePointIdleTime = 5000; // Recommended to add due to .KeepAlive being false from: http://stackoverflow.com/questions/2991186/httpwebrequest-simultaneous-requests-problem
                ServicePointManager.DefaultConnectionLimit = 500;  // http://bytes.com/topic/net/answers/237021-httpwebrequest-maximum-concurrent-connections *THIS* has better explanation(bottom) than http://stackoverflow.com/questions/4262499/httpwebrequest-mulitple-https-connections-very-slow
                request.Timeout = -1; // Timeout.Infinite
                request.KeepAlive = false;  // If you do not set KeepAlive false, the ServicePoint to v2.akamai-staging.net will keep the connection alive indefinitely; there are 500 max connections, and 500 separate instances of ServicePoint igetting spawned.. They're keyed by Uri, so even v2.akamai-staging.net and v2.akamai-staging.net:80 seem to result in 2 ServicePoints being spawned because the scheme/port seems to be part of the key. Making it false allows ServicePoints to expire on what looks like a 90-second expiration (see Services Manager SimpleDownload Completes 'Sleeping' for 90 seconds). In essence what breaks the keep-alive is: .Expect100Continue = false; .KeepAlive = false; and .UserAgent.  - see: http://stackoverflow.com/questions/18016099/the-c-sharp-httpwebrequest-class-keeps-the-connection-alive-with-the-server-and

                LogWrapper.Logger.Debug("SD {0} About to try getting response, downloading from offset {1}..", this.debugId, Offset, debugKey);

                // GetResponse throws for error statuses and network failures. Those land in the
                // catch block, which cancels this download.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    LogWrapper.Logger.Debug("Got a response... (" + debugId + "), ", debugKey );
                    // The names of the enum members are matched as substrings of each X-Cache
                    // value below.
                    var akamaiCacheValues = Enum.GetValues(typeof(AkamaiCacheResponse));

                    // Only Print out Pragma Headers the First Time Around - because by default when doing smart chunk but nochop, they are 8.3M *1024, of Log-ified String
                    string headersLogString = response.Headers.ToString();
                    if (RuntimeTrackingSingleton.Instance.LoggedPragmaHeadersForInfoOnly == false)
                    {
                        LogWrapper.Logger.Info("\r\n" + headersLogString);
                        RuntimeTrackingSingleton.Instance.LoggedPragmaHeadersForInfoOnly = true;
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("\r\n" + headersLogString);
                    }

                    bool foundAkamaiType = false;
                    if (debugId == AkamaiPragmaTelemetrySingleton.Instance.latestAddedChunkId)
                    {
                        LogWrapper.Logger.Debug("Got HTTP RESPONSE FOR SimpleDownload {0} and START OFFSET IS {1}",debugId,Offset, debugKey );
                    }

                    // Headers are walked by index because one name can carry several values. Names
                    // are compared upper-cased, so any casing of X-Cache matches. Every enum name
                    // found in a value is recorded, so one value can add several codes.
                    for (int i = 0; i < response.Headers.Count; i++)
                    {
                        var header = response.Headers.GetKey(i);


                        foreach (var value in response.Headers.GetValues(i))
                        {
                        
                            if (header.ToUpper() == AkamaiPragmaTelemetrySingleton.ExpectedReturnHeaderNameFromAkamai) // Assume all Akamai responses are of type X-CACHE...
                            {
                                
                                foreach (var n in akamaiCacheValues)
                                {
                                    if (value.Contains(n.ToString().Trim()))
                                    {
                                        foundAkamaiType = true;
                                        AkamaiPragmaTelemetrySingleton.Instance.AddObservedAkamaiCode((AkamaiCacheResponse)n,debugKey );
                                    }
                                }
                            }
                        
                        }
                    }
                    // Reached when no X-Cache value contained any known cache result, including
                    // when the header is absent.
                    if (foundAkamaiType == false)
                    {
                        LogWrapper.Logger.Info("No Akamai.... ",debugKey );
                    }

                    // Only 200 and 206 proceed. Any other status throws, and the catch block
                    // handles it as a cancellation.
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.PartialContent:
                            {
                                DownloadCheckResult downloadCheckResult = DownloadChecker.CheckDownload(response);
                                bool supportsResume = downloadCheckResult.SupportsResume;
                                // A server without resume support sends the file from its
                                // beginning, so reported offsets restart at 0 instead of Offset.
                                _currentOffset = (supportsResume ? Offset : 0L);
                                _sumOfBytesRead = 0L;
                                // Listeners receive the start event, carrying the checked result
                                // and the starting offset, before any data.
                                OnDownloadStarted(new DownloadStartedEventArgs(this, downloadCheckResult, _currentOffset));
                                using (System.IO.Stream responseStream = response.GetResponseStream())
                                {
                                    // One buffer is allocated per response and reused for every
                                    // read.
                                    byte[] data = new byte[BufferSize];
                                    bool hadEntered = false;
                                    while (true)
                                    {
                                        if( hadEntered == false)
                                        {
                                            LogWrapper.Logger.Debug(debugId +
                                                " ENTERED WHILE LOOP for SD: Download Commencing", debugKey);
                                            hadEntered = true;
                                        }
                                        // Stopping is read under Monitor before each read. A stop
                                        // request ends the loop with state Stopped and no
                                        // completed event.
                                        lock (Monitor)
                                        {
                                            if (Stopping)
                                            {
                                                state = DownloadState.Stopped;
                                                break;
                                            }
                                        }
                                        
                                        int bytesRead = responseStream.Read(data, 0, data.Length);
                                        // A zero return means the server ended the body. This
                                        // counts as completion even when MaxReadBytes was not
                                        // reached.
                                        if (bytesRead == 0)
                                        {
                                            lock (Monitor)
                                            {
                                                state = DownloadState.Completed;
                                            }
                                            LogWrapper.Logger.Info("Looks like {0} {1} completed due to NO BYTES READ....", GetDebugId(),GetType().ToString().Split('.')[GetType().ToString().Split('.').Length-1], debugKey );
                                            OnDownloadCompleted(new DownloadEventArgs(this));
                                            break;
                                        }
                                        // Checked after the read, so bytes already read when Kill
                                        // was called are dropped instead of reported.
                                        if(_die == true)
                                        {
                                            LogWrapper.Logger.Info("This SimpleDownload " + this.debugId + " was asked to die, so breaking");
                                            break;
                                        }

                                        if (_die == false)
                                        {
                                            // Trims the chunk that crosses the limit. With
                                            // MaxReadBytes 1000, 900 bytes already read and 256
                                            // just read, 1156 > 1000, so only the first 100 bytes
                                            // are reported. The counters still grow by all 256,
                                            // and the completion check below then fires.
                                            if(this.MaxReadBytes > 0 && this._sumOfBytesRead + bytesRead > this.MaxReadBytes)
                                            {
                                                int bytesToReport = (int)(MaxReadBytes - _sumOfBytesRead);
                                                LogWrapper.Logger.Debug("Looks like this SD read a little far... writing {0} bytes instead of {1}",bytesToReport,bytesRead);
                                                if (bytesToReport > 0)
                                                {
                                                    this.OnDataReceived(new DownloadDataReceivedEventArgs(this, data, this._currentOffset, bytesToReport));
                                                }
                                            }
                                            else
                                            {
                                                this.OnDataReceived(new DownloadDataReceivedEventArgs(this, data, this._currentOffset, bytesRead));
                                            }
                                            this._currentOffset += bytesRead;
                                            this._sumOfBytesRead += bytesRead;
                                            
                                            // Completion by reaching the limit. With MaxReadBytes
                                            // zero or less, only a zero-byte read, a stop, Kill or
                                            // an exception ends the loop.
                                            if (this.MaxReadBytes > 0 && this._sumOfBytesRead >= this.MaxReadBytes)
                                            {
                                                lock (Monitor)
                                                {
                                                    state = DownloadState.Completed;
                                                }
                                                LogWrapper.Logger.Info("Looks like {0} {1} (range ending {4}) completed b/c {2} >= {3}....", GetDebugId(), GetType().ToString().Split('.')[GetType().ToString().Split('.').Length - 1], _sumOfBytesRead, MaxReadBytes,(Offset+MaxReadBytes), debugKey );
                                                OnDownloadCompleted(new DownloadEventArgs(this));
                                                break;
                                            }    
                                        }
                                        
                                    }
                                    LogWrapper.Logger.Info(debugId + ": EXITED WHILE LOOP", debugKey);
                                }
                                // Leaves the switch after the stream and response are disposed.
                                break;
                            }
                        default:
                            throw new InvalidHttpStatusCodeException(response.StatusCode);
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure ends here, including a status rejected above. The download is
                // killed, the error is counted in the shared tracking, and the download is
                // cancelled.
                LogWrapper.Logger.Error("{1} ERROR: '{0}' so CANCELLING THIS SimpleDownload (could mean SimpleDownload completed; check previous output)", e.Message, GetDebugId(), debugKey );
                LogWrapper.Logger.Error(e.StackTrace);
                Kill();
                RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.SimpleDownloadError);
                RuntimeTrackingSingleton.Instance.RegisterConnectionError();
                // Listeners receive e, the cause of the failure.
                this.Cancel(ex: e);
            }
        }

        /// <summary>
        /// Callers can invoke it directly as well as from OnStart. It sets the state to Cancelled
        /// under Monitor and always raises the cancelled event. When no exception is given, it
        /// creates a placeholder one.
        /// </summary>
        public void Cancel(Exception ex = null)
        {

            lock (Monitor)
            {
                state = DownloadState.Cancelled;
            }
            if (ex == null)
            {
                ex = new Exception("cancel on SD probably called manually");
            }
            this.OnDownloadCancelled(new DownloadCancelledEventArgs(this, ex));
        }
    }
}
