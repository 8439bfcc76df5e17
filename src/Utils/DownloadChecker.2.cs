/*
 * Probes a URL before a download to learn three things: whether the server accepts byte ranges,
 * how large the body is, and what HTTP status it returned. The URL overload builds a request
 * through the supplied IWebRequestBuilder and logs it. It stores JSON copies of the request and
 * response in RuntimeTrackingSingleton, then hands the open response to the response overload,
 * which fills in the DownloadCheckResult. A WebException reaches the caller; any other failure
 * comes back inside the result.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using Calnevel.Downloader.Business.Contract;
using Calnevel.Downloader.Business.Observer;
using Calnevel.Downloader.Business.Properties;

namespace Calnevel.Downloader.Business.Utils {
  public class DownloadChecker: IDownloadChecker {
    /// <summary>
    /// Checks the download or Request.HEAD from webresponse
    /// </summary>
    /// <param name="response">Response.</param>
    public DownloadCheckResult CheckDownload(WebResponse response) {
      DownloadCheckResult result = new DownloadCheckResult();
      string headerValue = response.Headers[ "Accept-Ranges" ];
      // Resume support needs an Accept-Ranges header that contains "bytes" in any letter case. A
      // missing or empty header, or a value such as "none", gives false.
      result.SupportsResume = !String.IsNullOrEmpty( headerValue ) && ( headerValue.ToLower().Contains( "bytes" ) );
      if (response.ContentLength != -1) {
        // A known length is reported one higher, so 1000 becomes a Size of 1001. An unknown length
        // stays at -1.
        result.Size = response.ContentLength + 1;
      } else {
        result.Size = response.ContentLength;
      }
      // This is null for any response that is not an HttpWebResponse.
      result.StatusCode = (int?) ( response as HttpWebResponse )?.StatusCode;
      result.Success = true;
      return result;
    }

    /// <summary>
    /// Checks the download for specific download.
    /// </summary>
    /// <param name="url">URL.</param>
    /// <param name="requestBuilder">Request builder.</param>
    public DownloadCheckResult CheckDownload(Uri url, IWebRequestBuilder requestBuilder) {
      try {
        var request = requestBuilder.CreateRequest( url, 1 );
        LogWrapper.Logger.Debug( "Checking response for " + request.RequestUri );
        LogWrapper.Logger.Debug( "Request Headers: " + request.Headers );
        RuntimeTrackingSingleton.Instance.LastDownloadCheckRequest = JsonConvert.SerializeObject(request, Formatting.Indented) + "\r\nREQUEST HEADERS w/Values: " +request.Headers;
        using ( WebResponse response = request.GetResponse() ) {
          LogWrapper.Logger.Debug( "RESPONSE HEADERS: " + response.Headers );
          // A non-HTTP response makes this cast throw InvalidCastException, which the general
          // catch below returns inside a result.
          var httpResp = (HttpWebResponse) response;
          RuntimeTrackingSingleton.Instance.LastDownloadCheckResponse = JsonConvert.SerializeObject(httpResp, Formatting.Indented) + "\r\nRESPONSE HEADERS w/Values: "+response.Headers;
          return CheckDownload( response );
        }
      }
      catch ( WebException ) {
        // A WebException propagates unchanged. Every other exception is returned in a result whose
        // Exception is set, and Success is not set here.
        throw;
      }
      catch ( Exception err ) {
        return new DownloadCheckResult {
          Exception = err
        };
      }
    }

    public DownloadCheckResult CheckDownloadDebug(Uri url, IWebRequestBuilder requestBuilder) {
      try {
        // This is the same probe as CheckDownload, except that it passes 0 instead of 1 as the
        // second request argument and stores no request or response copies.
        var request = requestBuilder.CreateRequest( url, 0 );
        LogWrapper.Logger.Debug( ".Checking response for " + request.RequestUri + " " + request.Headers );
        using ( WebResponse response = request.GetResponse() ) {
          LogWrapper.Logger.Debug( ".Response included content length of " + response.ContentLength );
          var checkResult = CheckDownload( response );
          // Undoes the +1 from CheckDownload, so a reported length of 1000 gives Size 1000; an
          // unknown length keeps -1.
          if ( response.ContentLength != -1 ) checkResult.Size = checkResult.Size- 1;
          return checkResult;
        }
      }
      catch ( WebException ) {
        throw;
      }
      catch ( Exception err ) {
        return new DownloadCheckResult {
          Exception = err
        };
      }
    }
    
  }
}
