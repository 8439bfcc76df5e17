/*
 * Makes plain HTTP GET requests for a byte range of a URL through an HttpWebRequest.
 */
using System;
using System.Net;

namespace Calnevel.Downloader.Business.Contract
{
    public class SimpleWebRequestBuilder : IWebRequestBuilder
    {
        public HttpWebRequest CreateRequest(Uri url, long offset)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AddRange(offset);
            return request;
        }

        public HttpWebRequest CreateRequest(Uri url, long offset, long end)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AddRange(offset, offset + end);
            return request;
        }
    }
}
