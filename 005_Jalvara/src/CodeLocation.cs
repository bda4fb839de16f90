/*
 * Wraps a debugger document context, and optionally the code context it came from, as a value that
 * names a source span by file path, start line and end line. Equality and hashing use the path
 * helpers and both lines, so locations from different context objects are equal when they point at
 * the same span. Sorting orders by path, then start line, then end line. ShowSource asks the
 * debugger to open the document on the UI thread and releases the text view it hands back.
 */
using EnvDTE;

using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using Jalvara.IO;
using Jalvara.Threading;
using Jalvara.VisualStudio;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jalvara {
    public sealed class CodeLocation : IEquatable<CodeLocation>, IComparable<CodeLocation> {

        private readonly IDebugDocumentContext2 context;
        private readonly IDebugCodeContext2 codeContext;

        public IDebugDocumentContext2 Document
            => context;

        public IDebugCodeContext2 CodeContext
            => codeContext;

        public string FilePath
            => context.GetFilePath( );

        public uint EndLine
            => context.GetEndLine( );

        public uint StartLine
            => context.GetStartLine( );

        /// <summary>
        /// Chains to the document constructor first, so the document context comes from the code
        /// context's document; the other constructor leaves CodeContext null.
        /// </summary>
        public CodeLocation( IDebugCodeContext2 context ) : this( context.GetDocumentContext( ) ) {
            codeContext = context;
        }

        public CodeLocation( IDebugDocumentContext2 context ) {
            this.context = context;
        }

        public override bool Equals( object obj )
            => Equals( obj as CodeLocation );

        /// <summary>
        /// Paths match through PathUtils.IsSamePath, while GetHashCode hashes through
        /// PathComparer.Default, so a change to either path rule must keep equal locations hashing
        /// alike.
        /// </summary>
        public bool Equals( CodeLocation other )
            => other != null
            && PathUtils.IsSamePath( FilePath, other.FilePath )
            && EndLine == other.EndLine
            && StartLine == other.StartLine;

        public override int GetHashCode( ) {
            var hashCode = 561512873;
            hashCode = hashCode * -1521134295 + PathComparer.Default.GetHashCode( FilePath );
            hashCode = hashCode * -1521134295 + EndLine.GetHashCode( );
            hashCode = hashCode * -1521134295 + StartLine.GetHashCode( );
            return hashCode;
        }

        /// <summary>
        /// Reached only through IComparable&lt;CodeLocation&gt;, as the default comparer does when
        /// sorting. A null other returns -1, so this instance sorts before null.
        /// </summary>
        int IComparable<CodeLocation>.CompareTo( CodeLocation other ) {
            if( other == null ) {
                return -1;
            }
            var result = PathComparer.Default.Compare( FilePath, other.FilePath );
            if( result == 0 ) {
                result = StartLine.CompareTo( other.StartLine );
                if( result == 0 ) {
                    result = EndLine.CompareTo( other.EndLine );
                }
            }
            return result;
        }

        public void ShowSource( IVsDebugger debugger ) {
            ThreadHelper.ThrowIfNotOnUIThread( nameof( ShowSource ) );

            // NoFail throws on a failing HRESULT.
            _ = ( (IVsDebugger2)debugger ).ShowSource( Document,
                                                       1, 1,
                                                       0, 0,
                                                       out IVsTextView docWindow ).NoFail( );

            // The text view is released only when it is a runtime-callable wrapper, which drops
            // its COM reference at once.
            if( Marshal.IsComObject( docWindow ) ) {
                Marshal.ReleaseComObject( docWindow );
            }
        }

        /// <summary>
        /// EqualityComparer handles null on either side before calling Equals(CodeLocation), so
        /// this operator never recurses through Equals' own null check.
        /// </summary>
        public static bool operator ==( CodeLocation left, CodeLocation right ) => EqualityComparer<CodeLocation>.Default.Equals( left, right );

        public static bool operator !=( CodeLocation left, CodeLocation right ) => !( left == right );

    }

}
