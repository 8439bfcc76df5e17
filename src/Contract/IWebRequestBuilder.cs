using System;
using System.Net;

namespace Calnevel.Downloader.Business.Contract
{
    public interface IWebRequestBuilder
    {
        /// <summary>
        /// A request for the bytes of url from offset to the end of the file.
        /// </summary>
        HttpWebRequest CreateRequest(Uri url, long offset);

        /// <summary>
        /// A request for the bytes of url from offset to offset + end, both inclusive: end counts
        /// from offset, so offset 1000 and end 499 ask for bytes 1000-1499.
        /// </summary>
        HttpWebRequest CreateRequest(Uri url, long offset, long end);
    }
}
