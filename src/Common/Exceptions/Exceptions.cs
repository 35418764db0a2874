/*
 * Defines two exception types: SOLRANEXSystemException can wrap an inner exception, while
 * SOLRANEXBusinessException carries only a message.
 */
using System;

namespace Common.Exceptions
{
    public class SOLRANEXSystemException : Exception
    {
        public SOLRANEXSystemException(string message) : base(message) { }

        public SOLRANEXSystemException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SOLRANEXBusinessException : Exception
    {
        public SOLRANEXBusinessException(string message) : base(message) { }
    }
}
