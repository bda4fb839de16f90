/*
 * Declares a disposable object that reports through IsDisposed whether it has been disposed.
 */
using System;

namespace Jalvara;

public interface IDisposableObservable : IDisposable
{
    bool IsDisposed { get; }
}
