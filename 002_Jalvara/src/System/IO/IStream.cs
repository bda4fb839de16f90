using System;
using System.Threading;
using System.Threading.Tasks;

namespace System.IO;

/// <summary>
///     Exposes a <see cref="Stream" /> that can write, read and seek via Async
///     process(es).
/// </summary>
public interface IStream : IDisposable
{
    /// <summary>
    /// Reading is optional; check this before calling ReadAsync.
    /// </summary>
    bool CanRead { get; }

    /// <summary>
    ///     An Async Read operation.
    /// </summary>
    /// <param name="memory"> The Memory. </param>
    /// <param name="cancellationToken"> The Cancellation token. </param>
    ValueTask<int> ReadAsync(Memory<byte> memory, CancellationToken cancellationToken);

    /// <summary>
    ///     An Async Write operation.
    /// </summary>
    /// <param name="span"> The Span. </param>
    /// <param name="cancellationToken"> A Token that can cancel the Async operation. </param>
    ValueTask WriteAsync(ReadOnlySpan<byte> span, CancellationToken cancellationToken);

    /// <summary>
    /// The token can cancel the flush of buffered writes.
    /// </summary>
    Task FlushAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous close, offered alongside Dispose inherited from IDisposable.
    /// </summary>
    void Close();
}
