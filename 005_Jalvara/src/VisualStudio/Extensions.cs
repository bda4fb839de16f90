using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Jalvara.VisualStudio {
    internal static class Extensions {

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [System.Diagnostics.DebuggerStepThrough]
        public static bool IsNil( this uint value ) => value == 0u;

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [System.Diagnostics.DebuggerStepThrough]
        internal static int NoFail( this int hr, int expectedHRFailure, params int[] additionalFailures ) {
            if( hr == expectedHRFailure ) {
                return hr;
            }
            ErrorHandler.ThrowOnFailure( hr, additionalFailures );
            return hr;
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [System.Diagnostics.DebuggerStepThrough]
        internal static int NoFail( this int hr ) {
            ErrorHandler.ThrowOnFailure( hr );
            return hr;
        }

        public static T RunOnMainThread<T>( this JoinableTaskFactory factory, Func<T> action,
                                                                              CancellationToken cancellationToken = default ) {

            // Already on the main thread, so the action runs directly; calling Run here could
            // deadlock.
            if( ThreadHelper.CheckAccess( ) ) {
                return action( );
            }

#pragma warning disable VSTHRD110 // Observe result of async calls
            // Blocks the calling thread until the action has run on the main thread and returns
            // its result.
            return factory.Run( async ( ) => {
                await factory.SwitchToMainThreadAsync( cancellationToken );

                return action( );
            } );
#pragma warning restore VSTHRD110 // Observe result of async calls
        }

        public static void RunOnMainThread( this JoinableTaskFactory factory, Action action,
                                                                              CancellationToken cancellationToken = default ) {
            // Same as the generic overload: run inline on the main thread, otherwise block until
            // the switch and the call complete.
            if( ThreadHelper.CheckAccess( ) ) {
                action( );
            }
            else {
                factory.Run( async () => {
                    await factory.SwitchToMainThreadAsync( cancellationToken );

                    action( );
                } );
            }
        }

    }

}
