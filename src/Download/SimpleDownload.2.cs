/*
 * Downloads one byte range of a URL over HTTP and streams it to listeners as events. OnStart
 * builds the request and hooks BindIpEndPoint1 so the remote IP is logged once. It then logs the
 * response headers and records any Akamai cache codes found in them. For a 200 or 206 status it
 * reads the body in BufferSize chunks, tagging each chunk with its position in the resource, until
 * a stop request, Kill, end of stream or MaxReadBytes ends the loop. Any exception on that path
 * kills the download and goes through Cancel, which sets the Cancelled state and raises the
 * cancelled event.
 */
using System;
using System.Net;
using System.Threading;
using LogWrapper;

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
        /// Position in the resource of the next byte to report; starts at Offset when the server
        /// supports resume, otherwise at 0.
        /// </summary>
        private long _currentOffset;

        /// <summary>
        /// Bytes read since the response arrived; this is compared with MaxReadBytes and is
        /// advanced by whole reads even when the reported chunk was trimmed.
        /// </summary>
        private long _sumOfBytesRead = 0;

        /// <summary>
        /// Makes BindIpEndPoint1 do its logging only on its first call for this instance.
        /// </summary>
        private bool _alreadyCapturedIp;

        /// <summary>
        /// Set by Kill and checked once after each read, so a killed download leaves the loop
        /// without raising a completed or cancelled event.
        /// </summary>
        private bool _die;

        public long GetCurrentOffset()
        {
            return _currentOffset;
        }

        public long GetSumOfBytesRead()
        {
            return _sumOfBytesRead;
        }

        /// <summary>
        /// On its first call for this instance it logs the remote endpoint and returns that
        /// endpoint; every later call returns null. The log goes to Info and is stored process-wide
        /// only when no remote IP has been stored yet; otherwise it goes to Debug.
        /// </summary>
        public IPEndPoint BindIpEndPoint1(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            if (!_alreadyCapturedIp)
            {
                _alreadyCapturedIp = true;
                var ipDetectedAsRemoteHost = remoteEndPoint.ToString();

                if (RuntimeTrackingSingleton.Instance.LastResolvedRemoteHostIpForLoggingPurposes == null)
                {
                    LogWrapper.Logger.Info("IP Address of host: " + ipDetectedAsRemoteHost);
                    RuntimeTrackingSingleton.Instance.LastResolvedRemoteHostIpForLoggingPurposes = ipDetectedAsRemoteHost;
                }
                else
                {
                    LogWrapper.Logger.Debug("IP Address of host: " + ipDetectedAsRemoteHost);
                }
                return remoteEndPoint;
            }
            return null;
        }

        public void Kill()
        {
            _die = true;
        }

        public SimpleDownload(Uri url, int bufferSize, long offset, long maxReadBytes, IWebRequestBuilder requestBuilder, IDownloadChecker downloadChecker, string debugKey)
            : base(url, bufferSize, offset, maxReadBytes, requestBuilder, downloadChecker, debugKey, "SimpleDownload")
        {
        }

        protected override void OnStart()
        {
            try
            {
                string debugOfCurrentSimpleDownload = GetDebugId();
                // With a positive MaxReadBytes the builder also receives MaxReadBytes - 1, for
                // example 499 for a limit of 500; with zero or less it receives only the start
                // offset.
                var request = MaxReadBytes > 0
                    ? RequestBuilder.CreateRequest(Url, Offset, MaxReadBytes - 1)
                    : RequestBuilder.CreateRequest(Url, Offset);
                request.ServicePoint.BindIPEndPointDelegate = BindIpEndPoint1;
                // Because each start overwrites this id, the equality check after the response
                // tells whether any other download started after this one.
                AkamaiPragmaTelemetrySingleton.Instance.latestAddedChunkId =
                    GetDebugId(); // telemetry this for logging purposes to indicate which was the latest chunk to make it here and which was the latest to emit a pragma response
                request.Headers.Add(AkamaiPragmaTelemetrySingleton.PragmaHttpHeaderName, AkamaiPragmaTelemetrySingleton.PragmaHttpHeaderValue);
                // These ServicePointManager settings are process-wide and are reassigned every
                // time a download starts.
                ServicePointManager.MaxServicePointIdleTime = 5000;
                ServicePointManager.DefaultConnectionLimit = 500;
                // A Timeout of -1 means the wait for a response never times out.
                request.Timeout = -1;
                request.KeepAlive = false; // cannot have both keepalive and pragmas


                LogWrapper.Logger.Debug("SD {0} About to try getting response, downloading from offset {1}..", debugId, Offset, debugKey);


                // HttpWebRequest throws a WebException for error status codes, and that exception
                // ends in the catch below, which cancels the download.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    LogWrapper.Logger.Debug("Got a response... (" + debugOfCurrentSimpleDownload + "), ", debugKey);
                    var akamaiCacheResponseValues = Enum.GetValues(typeof(AkamaiCacheResponse));
                    var headersAsString = response.Headers.ToString();
                    // Only the first response in the process has its headers logged at Info; later
                    // ones go to Debug.
                    if (!RuntimeTrackingSingleton.Instance.LoggedPragmaHeadersForInfoOnly)
                    {
                        LogWrapper.Logger.Info("\r\n" + headersAsString);
                        RuntimeTrackingSingleton.Instance.LoggedPragmaHeadersForInfoOnly = true;
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("\r\n" + headersAsString);
                    }
                    bool containsAkamai = false;
                    if (
                        debugOfCurrentSimpleDownload ==
                        AkamaiPragmaTelemetrySingleton.Instance.latestAddedChunkId)
                    {
                        LogWrapper.Logger.Debug(
                            "Got HTTP RESPONSE FOR SimpleDownload {0} and START OFFSET IS {1}",
                            debugOfCurrentSimpleDownload, Offset, debugKey);
                    }


                    // A header counts as Akamai's when its uppercased name equals the expected
                    // name. Every AkamaiCacheResponse whose name appears in one of its values is
                    // recorded, so a single value can record several codes.
                    for (int i = 0; i < response.Headers.Count; ++i)
                    {
                        var key = response.Headers.GetKey(i);
                        foreach (string value in response.Headers.GetValues(i))
                        {
                            if (key.ToUpper() == AkamaiPragmaTelemetrySingleton.ExpectedReturnHeaderNameFromAkamai)
                            {
                                foreach (AkamaiCacheResponse cacheResponse in akamaiCacheResponseValues)
                                {
                                    if (value.Contains(cacheResponse.ToString().Trim()))
                                    {
                                        containsAkamai = true;
                                        AkamaiPragmaTelemetrySingleton.Instance.AddObservedAkamaiCode(cacheResponse,
                                            debugKey);

                                    }
                                }
                            }

                        }
                    }

                    if (!containsAkamai)
                    {
                        LogWrapper.Logger.Info("No Akamai.... ", debugKey);
                    }


                    var httpStatusCode = response.StatusCode;
                    // Only 200 and 206 are streamed; any other status throws, and the catch turns
                    // that into a cancel.
                    switch (httpStatusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.PartialContent:
                            var downloadCheckResult = DownloadChecker.CheckDownload(response);
                            var supportsResume = downloadCheckResult.SupportsResume;
                            // Without resume support the body is taken to start at byte 0, so
                            // reported offsets restart from 0 rather than from Offset.
                            _currentOffset = supportsResume ? Offset : 0;
                            _sumOfBytesRead = 0;

                            OnDownloadStarted(new DownloadStartedEventArgs(this, downloadCheckResult,
                                _currentOffset));

                            using (var input = response.GetResponseStream())
                            {
                                // The same buffer is refilled on every read and passed to each
                                // data event.
                                var buffer = new byte[BufferSize];
                                var readWasDone = false;
                                var reachedMaxReadBytes = false;
                                while (true)
                                {
                                    if (!readWasDone)
                                    {
                                        LogWrapper.Logger.Debug(
                                           debugOfCurrentSimpleDownload +
                                            " ENTERED WHILE LOOP for SD: Download Commencing", debugKey);
                                        readWasDone = true;
                                    }
                                    // A stop request is checked under Monitor before each read and
                                    // ends the loop in the Stopped state, with no completed event.
                                    lock (Monitor)
                                    {
                                        if (Stopping)
                                        {
                                            state = DownloadState.Stopped;
                                            break;
                                        }
                                    }

                                    var bytesRead = input.Read(buffer, 0, buffer.Length);
                                    // A zero-byte read marks the end of the stream, so the
                                    // download completes even when MaxReadBytes has not been
                                    // reached.
                                    if (bytesRead == 0)
                                    {
                                        lock (Monitor)
                                        {
                                            state = DownloadState.Completed;
                                        }
                                        LogWrapper.Logger.Info("Looks like {0} {1} completed due to NO BYTES READ....",GetDebugId(), GetType().ToString().Split('.')[GetType().ToString().Split('.').Length-1], debugKey);
                                        OnDownloadCompleted(new DownloadEventArgs(this));
                                        break;
                                    }

                                    if (_die)
                                    {
                                        LogWrapper.Logger.Info("This SimpleDownload " + debugId + " was asked to die, so breaking");
                                        break;
                                    }

                                    if (!_die)
                                    {
                                        // Trims the last chunk so no more than MaxReadBytes bytes
                                        // are reported. For example, with MaxReadBytes 1000, 900
                                        // already read and a read of 256, diff is 100 and only
                                        // those 100 bytes are passed on. A diff of 0 or less
                                        // reports nothing.
                                        if (MaxReadBytes > 0 && _sumOfBytesRead + bytesRead > MaxReadBytes)
                                        {
                                            var diff = (int)(MaxReadBytes - _sumOfBytesRead);
                                            LogWrapper.Logger.Debug("Looks like this SD read a little far... writing {0} bytes instead of {1}", diff, bytesRead);
                                            if (diff > 0)
                                            {
                                                OnDataReceived(new DownloadDataReceivedEventArgs(this, buffer, _currentOffset, diff));
                                            }
                                        }
                                        else
                                        {
                                            OnDataReceived(new DownloadDataReceivedEventArgs(this, buffer, _currentOffset, bytesRead));
                                        }

                                        // The counters advance by the full read even after
                                        // trimming; in the example above the sum becomes 1156,
                                        // which passes the limit check below and ends the loop.
                                        _currentOffset += bytesRead;
                                        _sumOfBytesRead += bytesRead;
                                        // MaxReadBytes of zero or less reads on to the end of the stream.
                                        if (MaxReadBytes > 0 && _sumOfBytesRead >= MaxReadBytes)
                                        {
                                            reachedMaxReadBytes = true;
                                            break;
                                        }
                                    }
                                }
                                // The completed event for the MaxReadBytes case is raised here,
                                // after leaving the loop, because a break exits the loop by every
                                // route but only this route sets the flag.
                                if (reachedMaxReadBytes)
                                {
                                    lock (Monitor)
                                    {
                                        state = DownloadState.Completed;
                                    }
                                    // Argument {4} is Offset + MaxReadBytes, the end of the
                                    // requested range in the log line.
                                    LogWrapper.Logger.Info("Looks like {0} {1} (range ending {4}) completed b/c {2} >= {3}....",GetDebugId(), GetType().ToString().Split('.')[GetType().ToString().Split('.').Length-1], _sumOfBytesRead, MaxReadBytes, Offset + MaxReadBytes, debugKey);
                                    OnDownloadCompleted(new DownloadEventArgs(this));
                                }
                                LogWrapper.Logger.Info(debugOfCurrentSimpleDownload + ": EXITED WHILE LOOP", debugKey);
                            }
                            break;
                        default:
                            throw new InvalidHttpStatusCodeException(httpStatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch also receives exceptions thrown by event handlers called inside the
                // loop, so a failing listener cancels the download too.
                LogWrapper.Logger.Error("{1} ERROR: '{0}' so CANCELLING THIS SimpleDownload (could mean SimpleDownload completed; check previous output)", ex.Message, GetDebugId(), debugKey);
                LogWrapper.Logger.Error(ex.StackTrace);
                // Kill is called before Cancel so that _die is set along with the Cancelled state.
                Kill();
                RuntimeTrackingSingleton.Instance.SetEvent(RuntimeTrackingSingleton.DebugEvent.SimpleDownloadError);
                RuntimeTrackingSingleton.Instance.RegisterConnectionError();
                Cancel(ex);
            }
        }

        /// <summary>
        /// Sets Cancelled under Monitor and then raises the cancelled event; when no exception is
        /// given, a generic one is created so the event always carries one.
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
            OnDownloadCancelled(new DownloadCancelledEventArgs(this, ex));
        }
    }
}
