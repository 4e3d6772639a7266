/*
 * Thrown when a command from a firewall peer is malformed or carries a wrong sequence number; the
 * listener logs it and keeps reading.
 */
using System;

namespace IDA.Common
{
    public class ParseCommandException : Exception
    {
        public ParseCommandException(string message) : base(message)
        {
        }
    }
}
