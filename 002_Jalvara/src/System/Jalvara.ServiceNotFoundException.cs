/*
 * Defines a serializable exception for a failed service lookup, with the usual exception
 * constructors plus one that can build its message from a service name.
 */
using System;
using System.Runtime.Serialization;
using Jalvara;

namespace System
{
    [Serializable]
    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException()
        {
        }

        /// <summary>
        /// If serviceName passes IsPresent, IfMissing gets message plus a fallback such as "Unable
        /// to find service 'Cache'"; otherwise the fallback is null.
        /// </summary>
        public ServiceNotFoundException(string message, string? serviceName)
            : base(message.IfMissing(serviceName.IsPresent() ? $"Unable to find service '{serviceName}'" : null))
        {
            
        }

        public ServiceNotFoundException(string? message) : base(message)
        {
        }

        public ServiceNotFoundException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        protected ServiceNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
