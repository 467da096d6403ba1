/*
 * Base exception type for this namespace; each constructor hands its message and inner exception
 * unchanged to Exception.
 */
using System;

namespace DorneNo.Common
{
    public class ElronoException : Exception
    {
        public ElronoException()
        {
        }

        public ElronoException(string message)
            : base(message)
        {
        }

        public ElronoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
