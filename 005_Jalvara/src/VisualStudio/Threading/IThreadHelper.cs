using Microsoft.VisualStudio.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Jalvara.VisualStudio.Threading {
    /// <summary>
    /// Members here may block the calling thread, so call sites choose between these and the async
    /// forms with care.
    /// </summary>
    public interface IThreadHelper {
        /// <summary>
        /// Returns a value indicating whether the caller is on the UI thread.
        /// </summary>
        /// <returns></returns>
        bool CheckAccess();

        /// <summary>
        /// Executes an action on the UI thread.
        /// </summary>
        /// <param name="action"></param>
        /// <exception cref="ArgumentNullException"><paramref name="action"/> is <see langword="null"/>.</exception>
        void RunOnUiThread(Action action);

        /// <summary>
        /// Execute an action on the UI thread and return it's value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"><paramref name="action"/> is <see langword="null"/>.</exception>
        T RunOnUiThread<T>(Func<T> action);

        /// <summary>
        /// Throws an exception if called on a thing other than the UI.
        /// </summary>
        void ThrowIfNotOnUIThread();

        /// <summary>
        /// Wrapper for <see cref="JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken)"/>
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        JoinableTaskFactory.MainThreadAwaitable SwitchToMainThreadAsync(
            CancellationToken cancellationToken = default
        );

        // I think this will allow packages to manage their own lifetimes without
        // requiring callers to track their own JoinableTasks for the purpose of blocking threads.
        // Examples of this predicament are blocking threads for running tests or running BeforeQueryStatus
        // off the UI thread.

        /// <summary>
        /// Run an async operation and block the current thread.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
        JoinableTask RunAsync(Func<Task> value);

        /// <summary>
        /// Run an async operation and block the current thread.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
        JoinableTask<T> RunAsync<T>(Func<Task<T>> value);
    }
}
