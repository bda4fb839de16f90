using Microsoft.Extensions.Primitives;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Jalvara
{
    public static class UrlExtensions
    {
        [DebuggerStepThrough]
        public static string EnsureTrailingBackslash(this string url)
            => url.EnsureTrailing('\\');

        /// <summary>
        /// A null or empty url yields just ch, so null with '/' gives "/".
        /// </summary>
        [return: NotNullIfNotNull("url")]
        [DebuggerStepThrough]
        public static string? EnsureTrailing(this string url, char ch)
           => url == null || url.Length <= 0 || url[url.Length - 1] != ch ? url + ch.ToString() : url;

        /// <summary>
        /// TrimEnd removes every repeat, so "a//" gives "a", whereas RemoveTrailingSlash removes
        /// only one.
        /// </summary>
        [return: NotNullIfNotNull("url")]
        [DebuggerStepThrough]
        public static string? RemoveTrailing(this string url, char ch)
           => url?.TrimEnd(ch);


        /// <summary>
        /// Garante o caractere inicial igual a dado
        /// </summary>
        /// <param name="url"></param>
        /// <param name="ch"></param>
        /// <returns></returns>
        [DebuggerStepThrough]
        public static string EnsureLeading(this string url, char ch)
            => (url != null) && url.Length >= 1 && url[0] == ch ? url : $"{ch}{url}";


        /// <summary>
        /// Ensures the url is prefixed with slash, i.e. url starts with /
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        [DebuggerStepThrough]
        public static string EnsureLeadingSlash(this string url)
             => url.StartsWith("/") ? url : "/" + url;

        /// <summary>
        /// Unlike EnsureTrailing and EnsureLeading, a null url throws here, and the same holds for
        /// EnsureLeadingSlash and the two dot methods.
        /// </summary>
        [DebuggerStepThrough]
        public static string EnsureTrailingSlash(this string url)
           => url.EndsWith("/") ? url : url + "/";


        [DebuggerStepThrough]
        public static string EnsureTrailingDot(this string url)
            => url.EndsWith(".") ? url : url + ".";

        [DebuggerStepThrough]
        public static string EnsureLeadingDot(this string url)
            => url.StartsWith(".") ? url : "." + url;

        [DebuggerStepThrough]
        public static string RemoveLeadingSlash(this string url)
        {
            if (url.IsMissing()) { return url; }

            // Only one slash is removed: "//a" gives "/a".
            if (url.StartsWith("/"))
                url = url.Substring(1);

            return url;
        }

        /// <summary>
        /// Removes one slash only, so "a//" gives "a/". A missing url comes back unchanged.
        /// </summary>
        [DebuggerStepThrough]
        public static string RemoveTrailingSlash(this string url)
        {
            if (url.IsMissing()) { return url; }

            //remove a barra final se tiver.
            if (url.EndsWith("/"))
                url = url.Substring(0, url.Length - 1);

            return url;
        }


    }

    public static class Fx
    {
        /// <summary>
        /// Only OutOfMemoryException and ThreadAbortException count as fatal. The walk follows only
        /// the wrapper types below, not every InnerException.
        /// </summary>
        public static bool IsFatal(Exception? exception)
        {
            while (exception != null)
            {
                if (exception is OutOfMemoryException || exception is ThreadAbortException)
                {
                    return true;
                }

                // These exceptions aren't themselves fatal, but since the CLR uses them to wrap other exceptions,
                // we want to check to see whether they've been used to wrap a fatal exception.  If so, then they
                // count as fatal.
                if (exception is TypeInitializationException || exception is System.Reflection.TargetInvocationException)
                {
                    // A wrapper with no inner exception ends the loop and gives false.
                    exception = exception.InnerException;
                }
                else if (exception is AggregateException aggregateException)
                {
                    // AggregateExceptions have a collection of inner exceptions, which may themselves be other
                    // wrapping exceptions (including nested AggregateExceptions).  Recursively walk this
                    // hierarchy.  The (singular) InnerException is included in the collection.
                    System.Collections.ObjectModel.ReadOnlyCollection<Exception> innerExceptions = aggregateException.InnerExceptions;
                    foreach (Exception innerException in innerExceptions)
                    {
                        if (IsFatal(innerException))
                        {
                            return true;
                        }
                    }
                    break;
                }
                else
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Unwraps a single level: a TargetInvocationException with an inner exception, or an
        /// AggregateException holding exactly one. Anything else, including null, comes back as
        /// given.
        /// </summary>
        public static Exception? GetException(Exception? ex)
        {
            if (ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null)
                return tie.InnerException;

            if (ex is AggregateException ae && ae.InnerExceptions.Count == 1)
                return ae.InnerException;

            return ex;
        }
    }

}
