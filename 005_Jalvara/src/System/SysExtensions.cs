/*
 * Adds extension methods that let a Task or Task<T> be awaited together with a cancellation token,
 * handing each call to ThreadingTools.WithCancellation from the Visual Studio threading library.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Threading;


namespace System
	{
		public static class SysExtensions
			{
				[MethodImpl ( MethodImplOptions.AggressiveInlining )]
				[DebuggerStepThrough]
				public static Task WithCancellationToken ( this Task task, CancellationToken cancellationToken ) => ThreadingTools.WithCancellation ( task, cancellationToken );
							
				/// <summary>
				/// The generic overload keeps the result type, so awaiting still yields T.
				/// </summary>
				[MethodImpl ( MethodImplOptions.AggressiveInlining )]
				[DebuggerStepThrough]
				public static Task<T> WithCancellationToken<T> ( this Task<T> task, CancellationToken cancellationToken ) => ThreadingTools.WithCancellation ( task, cancellationToken );
			}
	}
