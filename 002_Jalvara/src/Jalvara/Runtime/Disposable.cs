using System;
using System.Threading;

namespace Jalvara.Runtime
{
    public static class Disposable
    {
        /// <summary>
        /// Shared handle whose Dispose does nothing.
        /// </summary>
        public static IDisposable NoOp { get; } = new ActionDisposable(null);

        /// <summary>
        /// The action runs once, on the thread that first calls Dispose.
        /// </summary>
        public static IDisposable From(Action action) => new ActionDisposable(action);

        private sealed class ActionDisposable : IDisposable
        {
            private Action? action;

            public ActionDisposable(Action? action) => this.action = action;

            public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
        }
    }
}
