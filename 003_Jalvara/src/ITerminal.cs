/*
 * Contract for a terminal: an event signalling that data is available, and a cancellable
 * asynchronous write of bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvara
{
    public interface ITerminal
    {
        event EventHandler DataAvailable;

        ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
    }
}
