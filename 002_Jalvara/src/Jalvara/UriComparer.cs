using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    /// <summary>
    /// Compares URIs by scheme, host, port and path, plus the query when enabled. The comparison is
    /// case-insensitive and the fragment is never compared.
    /// </summary>
    internal class UriComparer : IComparer<Uri>, IEqualityComparer<Uri>
    {
        private static UriComparer s_instance;

        /// <summary>
        ///     The default instance of the class comparer.
        /// </summary>
        /// <remarks>
        ///     By default, the singleton does:
        ///     <list type="bullet">
        ///         <item>Trims trailing slashes.</item>
        ///         <item>Ignores double slashes</item>
        ///         <item>Doesn't compare the query part in the Uri.</item>
        ///     </list>
        /// </remarks>
        public static UriComparer Instance
        {
            get
            {
                var value = s_instance;
                
                if (value == null)
                {
                    value = new UriComparer();
                }

                // Instance is shared and its flags can be set. Changing a flag changes the
                // comparison for every user of Instance.
                s_instance = value;

                return value;
            }
        }

        /// <summary>
        ///     Gets or sets a boolean flag.
        /// </summary>
        /// <remarks>
        ///     If set to true, the query part of the uri is compared.
        /// </remarks>
        public bool CompareQuery { get; set; }

        /// <summary>
        ///     Gets or sets the boolean flag that tells the comparer to ignore trailing slashes.
        /// </summary>
        public bool IgnoreTrailingSlash { get; set; } = true;

        /// <summary>
        ///     Gets or sets the boolean flag that tells the comparer to ignore double slashes.
        /// </summary>
        public bool IgnoreDoubleSlashes { get; set; } = true;

        public UriComparer(bool compareQuery)
        {
            CompareQuery = compareQuery;
        }

        public UriComparer()
        {
        }

        public int Compare(Uri x, Uri y)
        {
            // Null sorts before any URI, and two nulls are equal.
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            UriComponents uriComponents = UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort;

            if (CompareQuery) uriComponents |= UriComponents.PathAndQuery; else uriComponents |= UriComponents.Path;

            if (IgnoreDoubleSlashes)
            {
                x = RemoveDoubleSlashes(x);
                y = RemoveDoubleSlashes(y);
            }

            if (IgnoreTrailingSlash)
            {
                x = x.RemoveTrailingSlash();
                y = y.RemoveTrailingSlash();
            }

            // SafeUnescaped decodes escapes that have no reserved meaning, so escaped and
            // unescaped forms of the same ordinary character compare equal.
            UriFormat uriFormat = UriFormat.SafeUnescaped;
            StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
            return Uri.Compare(x, y, uriComponents, uriFormat, ignoreCase);
        }

        private static Uri RemoveDoubleSlashes(Uri uri)
        {
            uri = new Uri(Uri.EscapeUriString(uri.ToString()), UriKind.RelativeOrAbsolute);

            int startIndex = uri.ToString().IndexOf("//");

            if (uri.IsAbsoluteUri)
            {
                var s = uri.AbsolutePath;

                // Only absolute URIs are changed here. Every "//" in the path becomes "/", so
                // "/a//b" becomes "/a/b", while the "//" after the scheme is untouched.
                if (s.IndexOf("//") >= 0)
                {
                    var b = new UriBuilder(uri)
                    {
                        Path = s.Replace("//", "/")
                    };
                    // UriBuilder keeps the scheme, host, port, query and fragment, and replaces
                    // only the path.
                    return b.Uri;
                }

            }
            else
            {

                if (startIndex >= 0)
                {
                    string s = uri.ToString();
                    int index = s.IndexOf("?");
                    string p = String.Empty;

                    if (index >= 0)
                    {
                        p = s.Substring(index);
                        s = s.Substring(0, index);
                    }

                    // The query is kept as it is; every "//" before it becomes "/".
                    return new Uri(s.Replace("//", "/") + p, UriKind.Relative);
                }
            }

            return uri;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public bool Equals(Uri x, Uri y) => Compare(x, y) == 0;

        public int GetHashCode(Uri obj)
        {
            // Hashes the same normalised parts Compare compares, ignoring case, so equal URIs
            // hash alike.
            if (IgnoreDoubleSlashes) obj = RemoveDoubleSlashes(obj);
            if (IgnoreTrailingSlash) obj = obj.RemoveTrailingSlash();
            var parts = UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort | (CompareQuery ? UriComponents.PathAndQuery : UriComponents.Path);
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.IsAbsoluteUri ? obj.GetComponents(parts, UriFormat.SafeUnescaped) : obj.OriginalString);
        }
    }
}
