/*
 * Internal helpers used across the package: HRESULT checks built on ErrorHandler, a raw
 * QueryService that can return the managed async service provider, adapters that turn COM
 * enumerators into lazy sequences, typed readers for shell, hierarchy and project properties, and
 * helpers that run a delegate on the main thread either inline or through a JoinableTaskFactory.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

using System;
using System.Collections.Generic;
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
            // Throws on any failing HRESULT; success codes other than S_OK, such as S_FALSE, are
            // returned as they are.
            ErrorHandler.ThrowOnFailure( hr );
            return hr;
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [System.Diagnostics.DebuggerStepThrough]
        internal static int ThrowOnFailure( this int hr, params int[] expectedHRFailure ) => ErrorHandler.ThrowOnFailure( hr, expectedHRFailure );

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [System.Diagnostics.DebuggerStepThrough]
        internal static bool Failed( this int hr ) => ErrorHandler.Failed( hr );

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [System.Diagnostics.DebuggerStepThrough]
        internal static bool Succeeded( this int hr ) => ErrorHandler.Succeeded( hr );

        /// <summary>
        /// Files a fault for the task under one fixed fault-event name, should it fail.
        /// </summary>
        internal static void FileAndForget( this JoinableTask joinableTask ) => joinableTask.FileAndForget( "jalvara/visualstudio/fault" );

        /// <summary>
        /// Queries the OLE service provider; null when the service or interface is missing. The
        /// managed IAsyncServiceProvider has no IID, so it is queried as the COM one and wrapped.
        /// </summary>
        internal static TInterface QueryService<TService, TInterface>( this Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, bool throwOnFailure ) where TInterface : class {
            // The service id is the GUID attribute of the TService type.
            Guid service = typeof( TService ).GUID;
            bool wrapAsync = typeof( TInterface ) == typeof( Microsoft.VisualStudio.Shell.IAsyncServiceProvider );
            Guid riid = wrapAsync ? typeof( Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider ).GUID : typeof( TInterface ).GUID;

            int hr = serviceProvider.QueryService( ref service, ref riid, out IntPtr punk );
            // A success HRESULT with a null pointer is also treated as missing, and since
            // ThrowOnFailure does not throw on success, that case returns null even when
            // throwOnFailure is true.
            if( hr.Failed( ) || punk == IntPtr.Zero ) {
                if( throwOnFailure ) {
                    hr.ThrowOnFailure( );
                }
                return null;
            }

            try {
                // GetObjectForIUnknown takes its own reference for the wrapper, so the raw pointer
                // from QueryService is released in finally in both branches, including when a cast
                // throws.
                object obj = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown( punk );
                return wrapAsync ? (TInterface)(object)new AsyncServiceProvider( (Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider)obj ) : (TInterface)obj;
            } finally {
                System.Runtime.InteropServices.Marshal.Release( punk );
            }
        }

        internal static DBGMODE GetMode( this IVsDebugger debugger ) {
            // GetMode fills a caller-supplied array, so a one-element array carries the single
            // result.
            var mode = new DBGMODE[1];
            debugger.GetMode( mode ).ThrowOnFailure( );
            return mode[0];
        }

        internal static IEnumerable<Guid> AsEnumerable( this Microsoft.VisualStudio.TextManager.Interop.IVsEnumGUID enumerator ) {
            var buffer = new Guid[1];
            // Fetches one item at a time and stops on a failing HRESULT or when nothing is
            // fetched, as at the end of the list. Reset is never called, so a second pass
            // continues from wherever the COM enumerator stopped.
            while( enumerator.Next( 1, buffer, out uint fetched ).Succeeded( ) && fetched == 1 ) {
                yield return buffer[0];
            }
        }

        internal static IEnumerable<IVsHierarchy> EnumerableFrom( this IEnumHierarchies enumerator ) => ComUtilities.EnumerableFrom( enumerator );

        internal static T GetProperty<T>( this IVsShell shell, Enum propId, Func<object, T> convert ) {
            // The enum member is converted to its int value as the property id, and the raw value
            // is passed to convert without any null check.
            shell.GetProperty( Convert.ToInt32( propId ), out object value ).ThrowOnFailure( );
            return convert( value );
        }

        internal static Guid GetProjectGuid( this IVsHierarchy hierarchy ) {
            // Reads the project GUID from the hierarchy's root item; a failing HRESULT throws.
            hierarchy.GetGuidProperty( VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out Guid guid ).ThrowOnFailure( );
            return guid;
        }

        /// <summary>
        /// A hierarchy that is not an IVsProject makes this cast throw InvalidCastException.
        /// </summary>
        internal static IVsProject GetVsProject( this IVsHierarchy hierarchy ) => (IVsProject)hierarchy;

        /// <summary>
        /// The buildable configuration of the project's active configuration; null when there is none.
        /// </summary>
        internal static IVsBuildableProjectCfg GetActiveCfg( this IVsProject project ) {
            var buildManager = ServiceProvider.GlobalProvider.GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>( );
            var cfg = new IVsProjectCfg[1];
            // Short-circuit order means get_BuildableProjectCfg is only called once an active
            // configuration exists; any failure along the way returns null instead of throwing.
            if( buildManager.FindActiveProjectCfg( IntPtr.Zero, IntPtr.Zero, (IVsHierarchy)project, cfg ).Failed( ) || cfg[0] == null
                || cfg[0].get_BuildableProjectCfg( out IVsBuildableProjectCfg buildable ).Failed( ) ) {
                return null;
            }
            return buildable;
        }

        internal static string GetName( this IVsProject project ) {
            ( (IVsHierarchy)project ).GetProperty( VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out object name ).ThrowOnFailure( );
            // A value that is not a string gives null.
            return name as string;
        }

        internal static IEnumerable<IVsHierarchy> GetAllProjects( this IVsSolution solution, __VSENUMPROJFLAGS flags ) {
            // Guid.Empty is passed as the project-type filter, and flags choose which projects are
            // enumerated.
            Guid any = Guid.Empty;
            solution.GetProjectEnum( (uint)flags, ref any, out IEnumHierarchies projects ).ThrowOnFailure( );
            return projects.EnumerableFrom( );
        }

        public static T RunOnMainThread<T>( this JoinableTaskFactory factory, Func<T> action,
                                                                              CancellationToken cancellationToken = default ) {

            // On the main thread the delegate runs inline, and the factory is not used.
            if( ThreadHelper.CheckAccess( ) ) {
                return action( );
            }

#pragma warning disable VSTHRD110 // Observe result of async calls
            // Run blocks the calling thread until the delegate has finished on the main thread.
            // The token only cancels the switch, and exceptions from the delegate come back out of
            // Run.
            return factory.Run( async ( ) => {
                await factory.SwitchToMainThreadAsync( cancellationToken );

                return action( );
            } );
#pragma warning restore VSTHRD110 // Observe result of async calls
        }

        public static void RunOnMainThread( this JoinableTaskFactory factory, Action action,
                                                                              CancellationToken cancellationToken = default ) {
            // Same flow as the value-returning overload, with no result.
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
