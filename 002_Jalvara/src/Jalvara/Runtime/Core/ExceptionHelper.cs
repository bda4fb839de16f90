using System;
using System.Runtime.ExceptionServices;

namespace Jalvara.Runtime.Core
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// An exception that was already thrown is rethrown here with its stack trace kept; one
        /// never thrown is returned as is for the caller to throw.
        /// </summary>
        public static Exception GetException(Exception exception)
        {
            if (exception.StackTrace != null)
                ExceptionDispatchInfo.Capture(exception).Throw();
            return exception;
        }
    }
}
