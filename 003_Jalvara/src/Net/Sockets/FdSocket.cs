/*
 * Treats a raw descriptor as a socket and waits for it to become readable using libc select,
 * checking the cancellation token once before the wait.
 */
using System;
using System.Threading;
using Jalvara.Infrastructure;
using Jalvara.Runtime;

namespace Jalvara.Net.Sockets
{
    /// <summary>
    /// Represent a socket as a file descriptor for POSIX type systems.
    /// </summary>
    public class FDSocket
    {
        public int FileDescriptor { get; }

        public FDSocket(int fd)
        {
            FileDescriptor = fd;
        }

        /// <summary>
        /// The cast drops fractional milliseconds.
        /// </summary>
        public bool Select(TimeSpan timeout, CancellationToken cancellationToken)
            => Select((long)timeout.TotalMilliseconds, cancellationToken);

        public bool Select(long timeoutMs, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tv = (UnsafeNativeMethods.timeval)timeoutMs;

            int ret = UnsafeNativeMethods.LibC.select(new[] { FileDescriptor },
                                            null, null, tv);

            // With a single descriptor in the set, 1 means readable and 0 means the timeout
            // passed; a failure has already thrown ErrnoException.
            return ret == 1;

        }
    }
}
