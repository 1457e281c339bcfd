/*
 * Exceptions carry a message and Status, which holds the HTTP status code or 0 when no response
 * arrived; BadPartException always uses 0.
 */
using System;
using System.IO.Compression;

namespace VelteRo
{
    internal class ApiException : Exception
    {
        public int Status;
        public ApiException(string msg, int status) : base(msg) { Status = status; }
    }

    internal class BadPartException : ApiException
    {
        public BadPartException(string msg) : base(msg, 0) { }
    }
}
