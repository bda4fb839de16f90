using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using static System.Diagnostics.Debug;

namespace Jalvara.IO
{
    /// <summary>
    /// A path comparer that treats paths that are identical but one ends with a trailing forward slash as equal.
    /// </summary>
    public sealed class PathComparer : IEqualityComparer<string>, IComparer<string>
    {
        // singleton
        private static WeakReference<PathComparer> s_Instance;
        /// <summary>
        /// Gets the instance of <see cref="PathComparer"/>.
        /// </summary>
        public static PathComparer Default
        {
            [DebuggerStepThrough]
            get => SW.GetTarget( ref s_Instance );
        }

        /// <summary>
        /// Compares two paths after normalizing them.
        /// </summary>
        public int Compare(string x, string y)
        {
            // A missing path sorts first, and two missing paths are equal.
            if( x.IsMissing() ) return y.IsMissing() ? 0 : -1;
            if( y.IsMissing() ) return 1;
            var a = normalize( x );
            var b = normalize( y );
            // string.CompareTo uses the current culture, so the ordering can vary with it.
            return a.CompareTo( b );
        }

        /// <summary>
        /// Missing paths are equal to each other; others are equal when they normalize to the same
        /// string, which also gives them the same GetHashCode.
        /// </summary>
        public bool Equals([AllowNull] string x, [AllowNull] string y)
            => x.IsMissing() || y.IsMissing() ? x.IsMissing() && y.IsMissing() : normalize( x ) == normalize( y );

        /// <summary>
        /// Gets the hashcode of the normalized path
        /// </summary>
        public int GetHashCode(string obj)
        {
            if( obj.IsMissing() ) return 0;
            // string.GetHashCode is ordinal, so paths differing only in case hash differently.
            var pathHash = normalize( obj ).GetHashCode();

            // unchecked so the addition wraps instead of throwing in a checked build.
            unchecked
            {
                return 12141544
                     + pathHash;
            }
        }

        /// <summary>
        /// Normalizes the path by ensuring it is a full path and removing the ending forward slash.
        /// </summary>
        [return: NotNullIfNotNull( "value" )]
        private static string normalize(string value)
        {
            if( value.IsMissing() ) return value;
            // GetFullPath resolves relative paths against the current directory, so results depend
            // on it, and it throws on invalid paths.
            return Path.GetFullPath( value ).RemoveTrailingSlash();
        }
    }
}
