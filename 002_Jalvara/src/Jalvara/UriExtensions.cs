/*
 * Extension methods that resolve Uris to absolute local file Uris, strip trailing slashes, read
 * the last path segment and append relative paths to an absolute base Uri. The one-argument
 * overloads pass the current directory as the base directory. EnsureAbsoluteLocalPath rejects
 * absolute non-file Uris and otherwise hands off to MakeAbsoluteLocalPath. Relative Uris are
 * handled through string operations, and Combine builds its result with the string helpers
 * EnsureTrailingSlash and RemoveLeadingSlash.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Jalvara;
using System.Linq;
using System.IO;

namespace Jalvara
{
    public static class UriExtensions
    {
        /// <summary>
        /// Retornar uri como endereço de arquivo local, com caminho absoluto.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="baseDir"> Diretório base, caso o caminho do arquivo seja relativo. </param>
        /// <returns></returns>
        [DebuggerStepThrough]
        public static Uri MakeAbsoluteLocalPath(this Uri uri)
            => MakeAbsoluteLocalPath(uri, Environment.CurrentDirectory);

        public static Uri MakeAbsoluteLocalPath(this Uri uri, string baseDir)
        {
            // This check runs before the absolute test, so it applies even when baseDir is never
            // used.
            Guard.ValidPath(baseDir, nameof(baseDir));

            // An absolute uri, whether a file or a web address, is rebuilt from its original
            // string and baseDir is ignored.
            if (uri.IsAbsoluteUri) //uri de arquivo ou internet
                return new Uri(uri.OriginalString, UriKind.Absolute);

            var path = uri.OriginalString;
            // A relative "file:" prefix is dropped, so "file:data/a.txt" with base "C:\app"
            // becomes "C:\app\data/a.txt".
            if (path.StartsWith("file:"))
                path = path.Substring(5);

            var fileFullPath = Path.Combine(baseDir, path);
            return new Uri(fileFullPath);
        }


        /// <summary>
        /// Retornar se o Uri é um caminho de arquivo local absoluto. Se não for, então chama
        /// <see cref="MakeAbsoluteLocalPath(Uri, string)"/>
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="baseDir"></param>
        /// <returns></returns>
        public static Uri EnsureAbsoluteLocalPath(this Uri uri)
            => EnsureAbsoluteLocalPath(uri, Environment.CurrentDirectory);

        public static Uri EnsureAbsoluteLocalPath(this Uri uri, string baseDir)
        {
            if (uri.IsAbsoluteUri)
            {
                // An absolute uri that is not a file, such as an http address, throws. Relative
                // uris skip this block and are resolved against baseDir.
                if (!uri.IsFile) //as vezes é local, mas não é achado como arquivo.
                {
                    throw new InvalidOperationException();
                }
            }

            return MakeAbsoluteLocalPath(uri, baseDir);
        }

        public static Uri RemoveTrailingSlash(this Uri uri)
        {
            if (uri.IsAbsoluteUri)
            {
                // Only one trailing slash is cut from an absolute path, and UriBuilder keeps the
                // scheme, host, query and fragment.
                var path = uri.AbsolutePath;
                if (path.EndsWith("/"))
                {
                    path = path.Substring(0, path.Length - 1);
                    var builder = new UriBuilder(uri) { Path = path };
                    return builder.Uri;
                }
            }
            else
            {
                // A relative uri is split by hand into path, query and fragment, so that only the
                // path is trimmed. For example, "a/b//?x=1#f" gives path "a/b//", query "?x=1" and
                // fragment "#f", and the result is "a/b?x=1#f".
                var uriString = uri.ToString();
                var queryIndex = uriString.IndexOf('?');
                var fragmentIndex = uriString.IndexOf('#');
                string? uriQuery = null;
                string? fragment = null;

                string uriPath;

                if (queryIndex < 0 && fragmentIndex < 0)
                {
                    uriPath = uriString;
                }
                else
                {
                    var stop = uriString.Length;
                    var end = uriString.Length;

                    if (fragmentIndex >= 0)
                    {
                        stop = Math.Min(stop, fragmentIndex);
                        end = fragmentIndex;
                        fragment = uriString.Substring(fragmentIndex);
                    }

                    // A '?' counts as the query only if it comes before '#'. In "a/#f?x" the '?'
                    // stays inside the fragment.
                    if (queryIndex >= 0 && queryIndex < end)
                    {
                        stop = Math.Min(stop, queryIndex);
                        uriQuery = uriString.Substring(queryIndex, end - queryIndex);
                    }

                    uriPath = uriString.Substring(0, stop);
                }

                // don't trim "/" which is the entire value
                if (uriPath != "/")
                {
                    // TrimEnd removes every trailing slash at once, so "a//" becomes "a". Only the
                    // exact value "/" is kept, which means "//" trims to an empty path.
                    while (uriPath.EndsWith("/"))
                    {
                        uriPath = uriPath.TrimEnd(@"/");
                    }
                }

                return new Uri(uriPath + uriQuery + fragment, UriKind.Relative);
            }

            // An absolute uri with no trailing slash is returned as the same instance.
            return uri;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool HasSamePath(this Uri uri1, Uri uri2)
            => UriComparer.Instance.Equals(uri1, uri2);




        /// <summary>
        /// Returns the last segment of this URI extracted from the full URI. This means, whatever
        /// comes after the last '/' in the URI.
        /// E.g. For the URI http://localhost/path/someresource.aspx, the value would be
        /// ‘someresource.aspx’
        /// </summary>
        /// <returns>
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string? GetLastSegment(this Uri uri)
        {
            Guard.NotNull(uri, nameof(uri));

            if (uri.IsAbsoluteUri)
                return uri.Segments.LastOrDefault();


            // For relative uris, trailing slashes are cut one per pass before the text after the
            // last '/' is taken. "a/b/" gives "b", "name/" gives "name", and "name" with no slash
            // gives null.
            var path = uri.ToString();
            var index = path.LastIndexOf('/');

            while (true)
            {
                if (index < 0)
                    return null;

                if (index == path.Length - 1)
                {
                    path = path.Substring(0, path.Length - 1);
                    index = path.LastIndexOf('/');
                    if (index < 0)
                        return path;
                    continue;
                }

                return path.Substring(index + 1);
            }

        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Uri Combine(this Uri uri, Uri path)
        {
            Guard.NotNull(path, nameof(path));
            if (!uri.IsAbsoluteUri)
                throw new InvalidOperationException();
            // An absolute path argument replaces the base entirely.
            if (path.IsAbsoluteUri)
                return path;

            var uriString = uri.GetLeftPart(UriPartial.Path).EnsureTrailingSlash();
            return new Uri(uriString + path.ToString().RemoveLeadingSlash() + uri.Query + uri.Fragment);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Uri Combine(this Uri uri, string? path)
        {
            if (!uri.IsAbsoluteUri)
                throw new InvalidOperationException();

            // When IsMissing is true for the path, the base uri is returned unchanged.
            if (path.IsMissing())
                return uri;

            var uriString = uri.GetLeftPart(UriPartial.Path).EnsureTrailingSlash();
            return new Uri(uriString + path.RemoveLeadingSlash() + uri.Query + uri.Fragment);
        }
    }

}
