/*
 * Declares a queue that callers can only take items from, awaiting each item asynchronously and
 * optionally with a time limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvara.Collections;

public interface IReadOnlyObserableQueue<T>
{
    ValueTask<T> DequeueAsync(CancellationToken cancellationToken);
    ValueTask<T> DequeueAsync(TimeSpan timeSpan, CancellationToken cancellationToken);
}
