/*
 * Declares internal retrieval of a listener and matching of a target and handler against it.
 */
using System;

namespace Jalvara;

interface IWeakTargetAccessor<T> where T : System.EventArgs
{
    bool TryGetTarget(out IWeakEventListener<T> item);
    bool Match(object target, EventHandler<T> handler);
}
