/*
 * Implements IThreadHelper on top of the Visual Studio shell: CheckAccess and every other member
 * forward to the static ThreadHelper and its JoinableTaskFactory. Members that take a delegate
 * reject null through Guard.NotNull before handing it on, and ThrowIfNotOnUIThread is built on
 * CheckAccess. PlatformServices creates one of these lazily when no other helper has been set.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

using Jalvara.VisualStudio.Properties;
using Jalvara.VisualStudio.Threading;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvara.VisualStudio.Platform {
    /// <summary>
    /// The default <see cref="IThreadHelper"/>: the shell's main thread and JoinableTaskFactory.
    /// </summary>
    internal sealed class ShellThreadHelper : IThreadHelper {
        /// <summary>
        /// Read from ThreadHelper on every use, so this class keeps no factory of its own.
        /// </summary>
        private static JoinableTaskFactory Factory => ThreadHelper.JoinableTaskFactory;

        public bool CheckAccess( ) => ThreadHelper.CheckAccess( );

        public void RunOnUiThread( Action action ) {
            Guard.NotNull( action, nameof( action ) );
            Factory.RunOnMainThread( action );
        }

        public T RunOnUiThread<T>( Func<T> action ) {
            Guard.NotNull( action, nameof( action ) );
            return Factory.RunOnMainThread( action );
        }

        public void ThrowIfNotOnUIThread( ) {
            // Throws with a message from the assembly's resources whenever CheckAccess reports
            // that the caller is off the main thread.
            if( !CheckAccess( ) ) {
                throw new InvalidOperationException( Resources.ThreadHelper_MustBeCalledOnUIThread );
            }
        }

#pragma warning disable VSTHRD004 // Await SwitchToMainThreadAsync: the caller awaits the result
        public JoinableTaskFactory.MainThreadAwaitable SwitchToMainThreadAsync( CancellationToken cancellationToken = default )
            => Factory.SwitchToMainThreadAsync( cancellationToken );
#pragma warning restore VSTHRD004

        public JoinableTask RunAsync( Func<Task> value ) {
            Guard.NotNull( value, nameof( value ) );
            return Factory.RunAsync( value );
        }

        public JoinableTask<T> RunAsync<T>( Func<Task<T>> value ) {
            Guard.NotNull( value, nameof( value ) );
            return Factory.RunAsync( value );
        }
    }
}
