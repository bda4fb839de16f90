/*
 * Extension methods that bridge the automation DTE object and its projects to shell services: an
 * async service provider, a System.IServiceProvider wrapper, and the IVsProject behind an
 * automation project, found through the solution service by the project's unique name.
 */
using Microsoft;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Jalvara.IO;
using Jalvara.VisualStudio;

using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Jalvara {

    public static class DTEProjectExtensions {

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        public static Microsoft.VisualStudio.Shell.IAsyncServiceProvider GetAsyncServiceProvider( this EnvDTE.DTE dte ) {
            // The cast throws InvalidCastException if the DTE object does not implement the OLE
            // service provider.
            var sp = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte;
            // With throwOnFailure false, QueryService returns null on failure, and the method then
            // throws InvalidOperationException itself.
            var asyncSp = sp.QueryService<SAsyncServiceProvider, Microsoft.VisualStudio.Shell.IAsyncServiceProvider>( false );
            if( asyncSp == null ) {
                throw new System.InvalidOperationException( );
            }
            return asyncSp;
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        public static System.IServiceProvider GetServiceProvider( this EnvDTE.DTE dte ) {
            var sp = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte;
            return new ServiceProvider( sp );
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        public static IVsProject GetProject( this EnvDTE.Project project ) {
            // Must run on the UI thread; otherwise it throws before any service is touched.
            ThreadHelper.ThrowIfNotOnUIThread( nameof( GetProject ) );
            var serviceProvider = new ServiceProvider( project.DTE as Microsoft.VisualStudio.OLE.Interop.IServiceProvider );
            var solution = serviceProvider.GetService<SVsSolution, IVsSolution>( );

            // A failing lookup throws, so result is only read after a successful call.
            ErrorHandler.ThrowOnFailure( solution.GetProjectOfUniqueName( project.UniqueName,
                                                                          out IVsHierarchy result ) );

            Assumes.NotNull( result );

            // A hierarchy that is not an IVsProject makes this cast throw InvalidCastException.
            return (IVsProject)result;
        }

    }

}
