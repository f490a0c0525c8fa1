/*
 * Marks failures that the exception middleware returns as HTTP 400 with their message.
 */
using System;

namespace belbeDor.Activation.Socket.Common.Exceptions
{
    public class BadRequestException : Exception
    {
        public BadRequestException(string message) : base(message)
        {
        }
    }
}
