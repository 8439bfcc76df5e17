/*
 * Exception for an unwanted HTTP status. Its message gives the code as number and name, for
 * example "416 RequestedRangeNotSatisfiable".
 */
using System;
using System.Net;

namespace Calnevel.Downloader.Business.Contract.Exceptions
{
    public class InvalidHttpStatusCodeException : Exception
    {
        public InvalidHttpStatusCodeException(HttpStatusCode statusCode) : base("Invalid HTTP status code: " + (int)statusCode + " " + statusCode)
        {
        }
    }
}
