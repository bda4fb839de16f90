/*
 * Wraps a JoinableTaskFactory main-thread awaitable so that the wrapper itself can be awaited.
 */
using Microsoft.VisualStudio.Threading;

namespace LinuxDebugger.VisualStudio.Platform
	{
		public readonly struct MainThreadAwaitableWrapper
			{
				private readonly JoinableTaskFactory.MainThreadAwaitable inner;

				public MainThreadAwaitableWrapper ( JoinableTaskFactory.MainThreadAwaitable inner ) => this.inner = inner;

				/// <summary>
				/// Supplies the await pattern by handing back the wrapped awaitable's own awaiter.
				/// </summary>
				public JoinableTaskFactory.MainThreadAwaiter GetAwaiter ( ) => inner.GetAwaiter ( );
			}
	}
