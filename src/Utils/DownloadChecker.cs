/*
 * Determines whether a server supports resumed transfers and how large a resource is, by reading
 * the headers of a response to a request made by an IWebRequestBuilder. The Uri overloads build
 * and send the request, log it, and hand the response to CheckDownload(WebResponse), which fills
 * the DownloadCheckResult. CheckDownload(Uri, ...) also stores a JSON dump of the request and
 * response in RuntimeTrackingSingleton. A WebException propagates to the caller, while any other
 * exception is returned inside the result.
 */
using System;
using Calnevel.Downloader.Business.Contract;

namespace Calnevel.Downloader.Business.Utils
{
    using System.Net;
    using Newtonsoft.Json;
    using Observer;

    public class DownloadChecker:IDownloadChecker
    {
        // Mono's HttpWebRequest/HttpWebResponse are ISerializable, which Json.NET can't dump, and
        // some of their getters throw NotImplementedException, which is skipped.
        private static readonly JsonSerializerSettings LogJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { IgnoreSerializableInterface = true },
            Error = (sender, args) => args.ErrorContext.Handled = true
        };

        public DownloadCheckResult CheckDownload(WebResponse response)
        {
            var result = new DownloadCheckResult();

            var rangesHeader = response.Headers["Accept-Ranges"];
            // Resume support requires a non-empty Accept-Ranges header that contains "bytes" in
            // any letter case, so "Bytes" counts, while "none" or a missing header does not.
            result.SupportsResume = !string.IsNullOrEmpty(rangesHeader) && rangesHeader.ToLower().Contains("bytes");
            // Size is one more than the reported length: a Content-Length of 1000 gives 1001, and
            // an unknown length (-1) gives 0. CheckDownloadDebug subtracts the one again.
            result.Size = response.ContentLength+1;
            // For a response that is not an HttpWebResponse, the as-cast yields null, so
            // StatusCode is null.
            result.StatusCode = (int?) (response as HttpWebResponse)?.StatusCode;
            result.Success = true;
            return result;
        }

        public DownloadCheckResult CheckDownload(Uri url, IWebRequestBuilder requestBuilder)
        {
            try
            {
                var request= requestBuilder.CreateRequest(url,1);

                LogWrapper.Logger.Debug($"Checking response for {request.RequestUri}");
                LogWrapper.Logger.Debug($"Request Headers: {request.Headers}");
                RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest = JsonConvert.SerializeObject(request,Formatting.Indented, LogJsonSettings) + "\r\nREQUEST HEADERS w/Values: " +request.Headers;
                using (var response = request.GetResponse())
                {
                    LogWrapper.Logger.Debug($"RESPONSE HEADERS: {response.Headers}");
                    // A response that is not an HttpWebResponse makes this cast throw
                    // InvalidCastException, which the general catch below returns inside the
                    // result.
                    var httpResponse = ((HttpWebResponse) response);
                    RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse = JsonConvert.SerializeObject(httpResponse, Formatting.Indented, LogJsonSettings) + "\r\nRESPONSE HEADERS w/Values: " + response.Headers;
                    return CheckDownload(response);
                }
            }
            catch (WebException)
            {
                // WebException is rethrown to the caller instead of being wrapped, unlike every
                // other exception type.
                throw;
            }
            catch (Exception e)
            {
                // Only Exception is set on this result; Size, StatusCode and SupportsResume are
                // not filled in.
                return new DownloadCheckResult{Exception = e};
            }
        }
        public DownloadCheckResult CheckDownloadDebug(Uri url, IWebRequestBuilder requestBuilder)
        {
            try
            {
                // Unlike CheckDownload(Uri, ...), this passes 0 to CreateRequest and records
                // nothing in RuntimeTrackingSingleton.
                var request = requestBuilder.CreateRequest(url, 0);
                LogWrapper.Logger.Debug($".Checking response for {request.RequestUri} {request.Headers}");
                using (var response = request.GetResponse())
                {
                    LogWrapper.Logger.Debug($".Response included content length of {response.ContentLength}");
                    var result= CheckDownload(response);
                    // Undoes the +1 from CheckDownload(WebResponse), so Size equals ContentLength
                    // here.
                    result.Size--;
                    return result;
                }
            }
            catch (WebException)
            {
                throw;
            }
            catch (Exception e)
            {
                return new DownloadCheckResult{Exception = e};
            }
        }
    }
}
