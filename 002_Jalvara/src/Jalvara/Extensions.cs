using log4net;
using log4net.Core;
using log4net.Util;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileSystemGlobbing;
using Jalvara.Logging;
using Jalvara.Reflection;
using Jalvara.Runtime.Core;
using Jalvara.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Jalvara
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static partial class Extensions
    {
        /// <summary>
        /// Null until the first IsCygwin call; afterwards it holds the cached answer.
        /// </summary>
        private static bool? s_cygwinEnvironment = null;
        /// <summary>
        /// Public instance members only; static and non-public members are found only when a caller
        /// adds their flags.
        /// </summary>
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public;
        /// <summary>
        /// The logger of this class. It receives messages whose own logger was null, and the lock
        /// tracing in Enter(ManualResetEventSlim).
        /// </summary>
        private static readonly LogWrapper log = Jalvara.Logging.LoggingExtensions.Wrapper(LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType));

        /// <summary>
        /// Determines whether the specified <c>char</c> is ASCII encoded.
        /// </summary>
        /// <returns><see langword="true"/>, if specified data is ASCII, <see langword="false"/> otherwise.</returns>
        /// <param name="data">Character.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsAsciiString(this byte[] data) => IsAsciiString(new ReadOnlySpan<byte>(data));

        /// <summary>
        /// Determines whether the specified <c>char</c> is ASCII encoded.
        /// </summary>
        /// <returns><see langword="true"/>, if specified data is ASCII, <see langword="false"/> otherwise.</returns>
        /// <param name="data">Character.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsAsciiString(this ReadOnlySpan<byte> data)
        {
            // Every byte must be below 128; an empty input returns true.
            for (int i = 0; i < data.Length; i++)
                if (data[i] < 0 || data[i] >= 128)
                    return false;
            return true;
        }

        public static Memory<T> AsMemory<T>(this Span<T> span) where T : unmanaged
            => AsMemory((ReadOnlySpan<T>)span);

        /// <summary>
        /// A span may live on the stack or in a movable array, so the memory is a copy of it.
        /// </summary>
        public static unsafe Memory<T> AsMemory<T>(this ReadOnlySpan<T> span) where T : unmanaged
            => span.ToArray();

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static Memory<T> AsMemory<T>(this ReadOnlyMemory<T> span)
            => MemoryMarshal.AsMemory(span);

        /// <summary>
        /// Adds the elements of the specified collection to the current <see cref="ICollection{T}"/>.
        /// 
        /// </summary>
        /// <typeparam name="T">The type of elements in the collection.</typeparam>
        /// 
        /// <param name="collection">The current collection of <typeparamref name="T"/>.</param>
        /// <param name="items">The collection of items to add to this collection.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        /// <summary>
        /// Adds the elements of the specified collection to the current <see cref="ICollection{T}"/>.
        /// 
        /// </summary>
        /// <typeparam name="T">The type of elements in the collection.</typeparam>
        /// 
        /// <param name="collection">The current collection of <typeparamref name="T"/>.</param>
        /// <param name="items">The collection of items to add to this collection.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void AddRange<T>(this ICollection<T> collection, params T[] items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        /// <summary>
        /// Adds the elements of the current <see cref="IEnumerable{T}"/> if specified items to the
        /// specified <see cref="ICollection{T}"/>.
        /// 
        /// </summary>
        /// <typeparam name="T">The type of elements in the collection.</typeparam>
        /// 
        /// <param name="items">The collection of items to add to this collection.</param>
        /// <param name="collection">The collection of items to add to this collection.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Populate<T>(this IEnumerable<T> items, ICollection<T> collection)
        {
            // A null or empty items leaves the collection unchanged.
            if (items != null && items.Any())
                collection.AddRange(items);
        }

        /// <summary>
        /// Searches for the specified object and returns the start position of the first occurence within the entire
        /// list.
        /// </summary>
        /// <typeparam name="T">The type of the element of the list.</typeparam>
        /// <param name="collection">The current list of <typeparam name="T"/>s.</param>
        /// <param name="toSearch">The collection of items to search for.</param>
        /// <param name="start">
        /// The item to locate. The value can be null for reference types.
        /// </param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static int BinarySearch<T>(this IReadOnlyList<T> collection, IReadOnlyList<T> toSearch, int start = 0) => BinarySearch<T>(collection, toSearch, start, Comparer<T>.Default);

        /// <summary>
        /// Searches for the specified object and returns the start position of the first occurence within the entire
        /// list.
        /// </summary>
        /// <typeparam name="T">The type of the element of the list.</typeparam>
        /// <param name="collection">The current list of <typeparam name="T"/>s.</param>
        /// <param name="toSearch">The collection of items to search for.</param>
        /// <param name="start">The index within collection to start iterating at.</param>
        /// <param name="comparer">The <see cref="IComparer{T}"/> implementation used when comparing elements.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int BinarySearch<T>(this IReadOnlyList<T> collection, IReadOnlyList<T> toSearch, int start, IComparer<T> comparer)
        {
            Guard.NotNull(collection, nameof(collection));
            Guard.NotNull(toSearch, nameof(toSearch));
            Guard.ValidArrayIndex(start, collection.Count + 1, nameof(start));
            // A linear scan for toSearch as one contiguous run; no ordering is required. It
            // returns the absolute index of the first match at or after start. It returns -1 when
            // either list is empty or toSearch is longer than what remains.
            int maxLen = collection.Count - start;
            if (toSearch.Count > maxLen)
                return -1;
            else if (toSearch.Count == 0 || collection.Count == 0)
                return -1;
            // Example: collection 1,2,3,2,3, toSearch 2,3, start 2. maxLen is 3 and maxStart is 1.
            // Offset 0 compares 3,2 and fails; offset 1 compares 2,3 and returns 3.
            var maxStart = maxLen - toSearch.Count;
            for (var offset = 0; offset <= maxStart; offset++)
            {
                bool exit = false;
                for (var j = 0; j < toSearch.Count; j++)
                {
                    var elem = collection[start + offset + j];
                    var elem2 = toSearch[j];
                    // element mismatch, continue to next variable sequence
                    if (comparer.Compare(elem, elem2) != 0)
                    {
                        exit = true;
                        break;
                    }
                }
                if (!exit)
                    return offset + start;
            }
            return -1;
        }

        /// <summary>
        /// Searches for the specified object and returns the start position of the first occurence within the entire
        /// list.
        /// </summary>
        /// <typeparam name="T">The type of the element of the list.</typeparam>
        /// <param name="src">The current list of <typeparam name="T"/>s.</param>
        /// <param name="toSearch">The collection of items to search for.</param>
        public static int BinarySearchLast<T>(this IReadOnlyList<T> src, IReadOnlyList<T> toSearch) => BinarySearchLast<T>(src, toSearch, Comparer<T>.Default);

        /// <summary>
        /// Searches for the specified object and returns the start position of the first occurence within the entire
        /// list.
        /// </summary>
        /// <typeparam name="T">The type of the element of the list.</typeparam>
        /// <param name="src">The current list of <typeparam name="T"/>s.</param>
        /// <param name="toSearch">The collection of items to search for.</param>
        /// <param name="comparer">The <see cref="IComparer{T}"/> implementation used when comparing elements.</param>
        public static int BinarySearchLast<T>(this IReadOnlyList<T> src, IReadOnlyList<T> toSearch, IComparer<T> comparer)
        {
            int last = -1;
            // Each pass restarts one position after the previous hit, so overlapping matches are
            // found. Example: in 1,1,1, searching 1,1 hits 0 and then 1, and 1 is returned. The
            // loop's i++ supplies the step, and a negative result breaks before it runs.
            for (var i = 0; i >= 0; i++)
            {
                i = src.BinarySearch(toSearch, i, comparer);
                if (i < 0)
                {
                    break;
                }

                System.Diagnostics.Debug.Assert(i > last);
                last = i;
            }
            return last;
        }

        /// <summary>
        /// Retrieves a subset from the beginning of the specified list.
        /// </summary>
        /// <typeparam name="T">The type of the element.</typeparam>
        /// <param name="list">The current list of <typeparam name="T"/>s.</param>
        /// <param name="start">The start index of the item. </param>
        public static T[] Subset<T>(this IReadOnlyList<T> list, int start)
        {
            // Takes everything from start to the end: a list of 5 with start 2 gives 3 items.
            var len = list.Count - start;
            return Subset(list, start, len);
        }

        public static T[] Subset<T>(this IReadOnlyList<T> list, int start, int len)
        {
            // Copies len elements from start. len 0 gives an empty array, and the list indexer
            // rejects a range that runs past the end.
            T[] arr = new T[len];
            for (var i = 0; i < len; i++) arr[i] = list[start + i];
            return arr;
        }

        /// <summary>
        /// Splits the elements of the current <see cref="IEnumerable{T}"/> whenever it detects the specified
        /// separator.
        /// </summary>
        /// <typeparam name="T">The type of the element.</typeparam>
        /// <param name="list">The current list of <typeparam name="T"/> items.</param>
        /// <param name="separator">The list of items to split on.</param>
        public static T[][] Split<T>(this IReadOnlyList<T> list, T[] separator)
        {
            int found;
            // -1 means no separator has been found yet. After the loop it separates a list with no
            // separator at all, which is returned whole as a copy, from one whose remainder begins
            // at start.
            int start = -1;
            List<T[]> final = new List<T[]>();
            while (start != list.Count)
            {
                var st = Math.Max(start, 0);
                found = list.BinarySearch(separator, st);
                if (found < 0)
                {
                    break;
                }
                // Empty pieces are dropped, so adjacent separators or a separator at either end
                // never produce empty arrays. Example: a,0,b,0 split on 0 gives [a] and [b]; 0,0,a
                // gives [a].
                int len = (found - st);
                if (len > 0)
                {
                    T[] sub = new T[len];
                    for (var i = 0; i < len; i++) sub[i] = list[st + i];
                    final.Add(sub);
                }

                // start jumps past the whole separator, so separator matches never overlap.
                start = found + separator.Length;
            }
            if (start < list.Count && list.Count > 0)
            {
                if (start < 0)
                {
                    final.Add(list.ToArray());
                }
                else if (start != list.Count)
                {
                    var sub = list.Subset(start);
                    final.Add(sub);
                }
            }
            return final.ToArray();
        }

        /// <summary>
        /// Thread lock helper for entering <see cref="Monitor.Enter(object)"/> and returning an <see
        /// cref="IDisposable"/> that calls <see cref="Monitor.Exit(object)"/>  for you upon disposal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static IDisposable Lock(this ICollection collection) => Guard.Lock(collection.SyncRoot);

        /// <summary>
        /// ToArray copies the span so the array-based GetString overload can be used.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetString(this Encoding encoding, ReadOnlySpan<byte> span) => encoding.GetString(span.ToArray());

        public static object FirstElement(this Array array, Func<object, bool> predicate) => array.FirstElement<object>(predicate);

        public static T FirstElement<T>(this Array array, Func<T, bool> predicate)
        {
            // Cast throws InvalidCastException for an element that is not a T, and First throws
            // InvalidOperationException when nothing matches.
            return array.Cast<T>().First(predicate);
        }

        public static object FirstElement(this Array array) => array.FirstElement<object>();

        public static T FirstElement<T>(this Array array)
        {
            // An empty array throws InvalidOperationException, as First does. GetValue(int) needs
            // a one-dimensional array.
            if (array.Length == 0) throw new InvalidOperationException();
            return (T)array.GetValue(0);
        }

        /// <summary>
        /// Determines whether two sequences are equal by comparing their elements with the default comparer.
        /// </summary>
        /// <typeparam name="T">The type of the elements of the sequences.</typeparam>
        /// <param name="first">The first sequence to compare elements</param>
        /// <param name="second">The second sequence to compare elements</param>
        /// <returns><see langword="true"/> if both sequences have equal elements in the same order, <see
        /// langword="false"/> otherwise.</returns>
        public static bool SequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            // Elements are compared with EqualityComparer<T>.Default.
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            return first.SequenceEqual(second, (x, y) => comparer.Equals(x, y));
        }

        /// <summary>
        /// Determines whether two sequences are equal by comparing their elements with the specified function.
        /// </summary>
        /// <typeparam name="T">The type of the elements of the sequences.</typeparam>
        /// <param name="first">The first sequence to compare elements</param>
        /// <param name="second">The second sequence to compare elements</param>
        /// <param name="comparer">The function used to compare two elements.</param>
        /// <returns><see langword="true"/> if both sequences have equal elements in the same order, <see
        /// langword="false"/> otherwise.</returns>
        public static bool SequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> comparer)
        {
            Guard.NotNull(comparer, nameof(comparer));
            // Reference equality covers two nulls and the same instance without enumerating;
            // exactly one null gives false.
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            else if (first == null || second == null)
            {
                return false;
            }

            using (var firstEnum = first.GetEnumerator())
            using (var secondEnum = second.GetEnumerator())
            {
                // second advances only while first has items, and the last MoveNext catches a
                // longer second: 1,2 against 1,2,3 is false.
                while (firstEnum.MoveNext())
                {
                    if (!(secondEnum.MoveNext() && comparer(firstEnum.Current, secondEnum.Current)))
                    {
                        return false;
                    }
                }

                return !secondEnum.MoveNext();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ThrowIfDisposed(this IDisposableObservable disposable)
        {
            // The exception message is the object's ToString.
            if (disposable.IsDisposed)
                throw new ObjectDisposedException(disposable.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsZero(this IntPtr ptr)
        {
            return ptr == IntPtr.Zero;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNonZero(this IntPtr ptr)
        {
            return ptr != IntPtr.Zero;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string ToHex(this IntPtr ptr, int len = 8)
        {
            // len is the minimum number of digits; longer values are not cut. Example: 255 gives
            // "0x000000FF".
            return "0x" + ptr.ToString($"X{len}");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string ToHex(this uint value, uint len = 8)
        {
            return "0x" + value.ToString($"X{len}");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string ToHex(this long value, uint len = 8)
        {
            return "0x" + value.ToString($"X{len}");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string ToHex(this ulong value, uint len = 8)
        {
            return "0x" + value.ToString($"X{len}");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string ToHex(this int value, uint len = 8)
        {
            // Negative values print as two's complement: -1 gives "0xFFFFFFFF", while the long
            // overload gives sixteen F digits.
            return "0x" + value.ToString($"X{len}");
        }

        /// <summary>
        /// Uses the specified <see cref="Stopwatch"/> to calculate the remaining time of the specified <see
        /// cref="milliseconds"/>
        ///  <para/>
        /// Throws a <see cref="TimeoutException"/> if the time has elapsed.
        /// </summary>
        /// <returns>The remaining time of the calculation.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static long Timeout(this Stopwatch sw, long milliseconds)
        {
            // A negative budget, such as -1 for an infinite wait, is passed through unchanged and
            // never times out. Example: 500 ms with 200 elapsed returns 300; with 500 or more
            // elapsed it throws, because zero is not a usable remainder.
            if (milliseconds < 0)
                return milliseconds;
            var remaining = milliseconds - sw.ElapsedMilliseconds;
            if (!(remaining > 0))
            {
                throw new TimeoutException();
            }
            return remaining;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CancellationToken Combine(this CancellationToken cancellationToken, CancellationTokenSource other)
            => Combine(cancellationToken, other.Token);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static CancellationToken Combine(this CancellationToken cancellationToken, CancellationToken other)
        {
            // If either token is None, the other is returned without allocating a linked source.
            // Otherwise the returned token cancels when either input does.
            if (cancellationToken == CancellationToken.None)
                return other;
            else if (other == CancellationToken.None)
                return cancellationToken;

            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, other);
            return linked.Token;
        }

        /// <summary>
        /// Determines whether the specified value has the given <paramref name="flag"/>
        /// set.
        /// </summary>
        public static bool HasFlag(this int t, int flag) => (t & flag) != default;

        /// <summary>
        /// Determines whether the specified value has the given <paramref name="flag"/>
        /// set.
        /// </summary>
        public static bool HasFlag(this uint t, uint flag) => (t & flag) != default;

        public static IEnumerable<IFileInfo> GetAllFiles(this IFileProvider fileProvider, string glob, string exclude) => fileProvider.GetAllFiles(new[] { glob }, new[] { exclude });

        public static IEnumerable<IFileInfo> GetAllFiles(this IFileProvider fileProvider, string glob, IEnumerable<string> exclude) => fileProvider.GetAllFiles(new[] { glob }, exclude);

        public static IEnumerable<IFileInfo> GetAllFiles(this IFileProvider fileProvider, string glob) => fileProvider.GetAllFiles(new[] { glob }, Enumerable.Empty<string>());

        /// <summary>
        /// The files of <see cref="GetAllFiles(IFileProvider)"/> whose path below the provider root
        /// matches any of <paramref name="globs"/> and none of <paramref name="excludes"/>.
        /// </summary>
        public static IEnumerable<IFileInfo> GetAllFiles(this IFileProvider fileProvider, IEnumerable<string> globs, IEnumerable<string> excludes)
        {
            var matcher = new Matcher();
            matcher.AddIncludePatterns(globs);
            matcher.AddExcludePatterns(excludes);
            string? rootDir = null;
            foreach (var fi in fileProvider.GetAllFiles())
            {
                // The root is the folder of the first top-level entry with a physical path, as in GetAllFiles.
                rootDir ??= Path.GetDirectoryName(fileProvider.GetDirectoryContents(string.Empty).First(x => Extensions.IsPresent(x.PhysicalPath)).PhysicalPath);
                if (matcher.Match(rootDir, fi.PhysicalPath).HasMatches)
                    yield return fi;
            }
        }

        /// <summary>
        /// Enumerates eave <see cref="IFileInfo"/> instances found within the current file provider.
        /// </summary>
        /// <param name="provider">The file provider that may contain the file system entries.</param>
        public static IEnumerable<IFileInfo> GetFiles(this IFileProvider provider)
        {
            // Only direct children of the provider root are returned; directories are skipped, not
            // descended into. string.Empty addresses the root.
            foreach (IFileInfo entry in provider.GetDirectoryContents(string.Empty))
            {
                if (!entry.IsDirectory)
                    yield return entry;
            }
        }

        public static IEnumerable<IFileInfo> GetAllFiles(this IFileProvider fileProvider)
        {
            string rootPath = null;

            IEnumerable<IFileInfo> GetFilesForFileInfo(IFileInfo fi)
            {
                if (fi.IsDirectory)
                {
                    // Removing the root turns a directory's physical path into a provider-relative
                    // subpath: "/data/site/img" becomes "img". The recursion is depth-first and
                    // lazy, so directories are read only as the caller enumerates.
                    var subPath = fi.PhysicalPath.Substring(rootPath.Length);
                    foreach (var next in fileProvider.GetDirectoryContents(subPath))
                    {
                        if (next.IsDirectory)
                        {
                            foreach (var info in GetFilesForFileInfo(next))
                                yield return info;
                        }
                        else
                            yield return next;
                    }
                }
                else
                    yield return fi;
            }

            foreach (IFileInfo fi in fileProvider.GetDirectoryContents(string.Empty))
            {
                // detect the root path of the file info path instance that's being enumerated
                if (Extensions.IsMissing(rootPath) && Extensions.IsPresent(fi.PhysicalPath))
                {
                    // The root is the first physical path with the entry's name cut off, keeping
                    // the trailing separator: "/data/site/a.txt" with name "a.txt" gives
                    // "/data/site/". Entries without a physical path leave the root unset.
                    rootPath = fi.PhysicalPath.Substring(0, fi.PhysicalPath.Length - fi.Name.Length);
                }
                foreach (var next in GetFilesForFileInfo(fi))
                    yield return next;
            }
        }

        public static Task CopyToAsync(this Stream source, Stream stream, CancellationToken cancellationToken)
        {
            // Copies in reads of 8192 bytes.
            return source.CopyToAsync(stream, 8192, cancellationToken);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<LinkedListNode<T>> GetNodes<T>(this LinkedList<T> list)
        {
            Guard.NotNull(list, nameof(list));
            // Nodes are read through Next while the caller enumerates, so the list should not
            // change during enumeration.
            if (list.Count == 0) yield break;
            for (LinkedListNode<T> cur = list.First; cur != null;
            cur = cur.Next)
                yield return cur;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<LinkedListNode<T>> NodesAfter<T>(this LinkedListNode<T> node)
        {
            Guard.NotNull(node, nameof(node));
            for (node = node.Next; node != null;
            node = node.Next)
                yield return node;
        }

        /// <summary>
        /// The node must still belong to a list; once it is detached, node.List is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Remove<T>(this LinkedListNode<T> node) => node.List.Remove(node);

        [DebuggerStepThrough]
        public static bool ReplaceFirst<T>(this LinkedList<T> list, T item, T replacement)
        {
            // Lock takes the collection's SyncRoot, so it only excludes other code that locks the
            // same SyncRoot.
            using (list.Lock())
            {
                var node = list.Find(item);

                if (node == null) return false;
                node.Value = replacement;
                return true;
            }
        }

        [DebuggerStepThrough]
        public static void Replace<T>(this LinkedList<T> list, T item, T replacement)
        {
            using (list.Lock())
            {
                // FindNext starts at node.Next, so the walk always moves forward and ends even
                // when replacement equals item.
                for (var node = list.Find(item); node != null; node = node.FindNext(item))
                    node.Value = replacement;
            }
        }

        /// <summary>
        /// Finds the next node holding the same value as this one.
        /// </summary>
        [DebuggerStepThrough]
        public static LinkedListNode<T> FindNext<T>(this LinkedListNode<T> node) => node.FindNext(node.Value);

        [DebuggerStepThrough]
        public static LinkedListNode<T> FindNext<T>(this LinkedListNode<T> node, T item) => node.FindNext(item, EqualityComparer<T>.Default);

        [DebuggerStepThrough]
        public static LinkedListNode<T> FindNext<T>(this LinkedListNode<T> node, T item, IEqualityComparer<T> comparer)
        {
            for (var n = node.Next; n != null; n = n.Next)
            {
                if (comparer.Equals(n.Value, item)) return n;
            }
            return null;
        }

        #region ILog logging support

        /// <summary>
        /// A call with no format arguments binds to Log(ILog, Level, string) below, because C#
        /// prefers a method applicable in its normal form over a params expansion; that path never
        /// formats.
        /// </summary>
        [Obsolete]
        public static void Log(this ILog logger, Level level, string message, params object[] args) => Log(logger.Logger, level, message, args);

        [Obsolete]
        public static void Log(this log4net.Core.ILogger logger, Level level, string message, params object[] args)
        {
            // A null logger or a null, empty or whitespace-only message is dropped silently.
            if (logger is null || IsMissing(message))
            {
                return;
            }
            LoggingEventData eventData =
                CreateEventData(logger.Name, level, message, null, null, null, args);

            var ev = new LoggingEvent(eventData);

            logger.Log(ev);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Debug(this ILog log, Func<string> str)
        {
            // The factory runs only when Debug is enabled, so the message is not built otherwise.
            if (log.IsDebugEnabled) log.Debug(str());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static bool IsTraceEnabled(this ILog log) => log.Logger.IsEnabledFor(Level.Trace);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Trace(this ILog log, Func<string> str, IReadOnlyDictionary<string, object> properties = null)
        {
            if (log is null)
            {
                return;
            }

            // An exception thrown by the message factory is logged as an error on the same logger
            // instead of reaching the caller.
            if (IsTraceEnabled(log))
            {
                try
                {
                    var msg = str();
                    log.Trace(msg, typeof(Extensions), properties);
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Trace(this ILog log, string str, IReadOnlyDictionary<string, object> properties = null)
        {
            if (IsTraceEnabled(log))
                log.Trace(str, typeof(Extensions), properties);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        internal static void Trace(this ILog log, string msg, Type callerBoundary, IReadOnlyDictionary<string, object> properties)
        {
            if (log is null)
            {
                return;
            }

            var data = log.CreateEventData(Level.Trace, msg, callerBoundary, properties);

            Log(log.Logger, data);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        private static void Log(this ILogger logger, LoggingEventData data) => logger.Log(new LoggingEvent(data));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static LoggingEventData CreateEventData(this ILog log, Level level, string msg, Type callerBoundary = null, IReadOnlyDictionary<string, object> properties = null, Exception exception = null, object[] args = null)
            => CreateEventData(log.Logger.Name, level, msg, callerBoundary, properties, exception, args);

        private static LoggingEventData CreateEventData(string loggerName, Level level, string msg, Type callerBoundary = null, IReadOnlyDictionary<string, object> properties = null, Exception exception = null, object[] args = null)
        {
            // MethodBase.GetCurrentMethod() here is CreateEventData, so without a callerBoundary
            // the boundary is Extensions, the same as the typeof(Extensions) passed by the public
            // wrappers. log4net's LocationInfo reports the first frame outside that boundary type,
            // so the caller of the extension is recorded rather than this helper.
            Type type = callerBoundary ?? MethodBase.GetCurrentMethod().DeclaringType;
            string message;
            // Formatting happens only when args has elements, so a message with literal braces and
            // no args is logged as written.
            if (args != null && args.Length != 0)
            {
                try
                {
                    message = string.Format(msg, args);
                }
                catch (FormatException)
                {
                    throw new NotImplementedException();
                }
            }
            else
                message = msg;
            var data = new LoggingEventData()
            {
                Level = level,
                Message = message,
                LoggerName = loggerName,

                TimeStampUtc = DateTime.UtcNow,
                Domain = AppDomain.CurrentDomain.FriendlyName,
                LocationInfo = new LocationInfo(type),
                ExceptionString = exception?.ToString()
            };

            // A null dictionary leaves Properties unset. The entries are copied, so later changes
            // to the caller's dictionary do not reach the event.
            if (properties != null)
            {
                var props = new PropertiesDictionary();

                foreach (var pair in properties)
                {
                    props[pair.Key] = pair.Value;
                }

                data.Properties = props;
            }
            return data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static void Log(this ILog log, Level level, string msg, Type callerBoundary, IReadOnlyDictionary<string, object> properties, Exception exception = null)
        {
            if (log is null)
            {
                return;
            }

            var data = log.CreateEventData(level, msg, callerBoundary, properties, exception);

            log.Logger.Log(new LoggingEvent(data));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Debug(this ILog log, string message, IReadOnlyDictionary<string, object> properties)
        {
            if (log is null)
                return;

            var data = log.CreateEventData(Level.Debug, message, typeof(Extensions), properties);
            log.Logger.Log(new LoggingEvent(data));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Warn(this ILog log, string message, IReadOnlyDictionary<string, object> properties, Exception exception = null)
        {
            if (log is null)
                return;

            var data = log.CreateEventData(Level.Warn, message, typeof(Extensions), properties, exception);
            log.Logger.Log(new LoggingEvent(data));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Error(this ILog log, string message, IReadOnlyDictionary<string, object> properties, Exception exception = null)
        {
            if (log is null)
                return;

            var data = log.CreateEventData(Level.Error, message, typeof(Extensions), properties, exception);
            log.Logger.Log(new LoggingEvent(data));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static void Debug(this ILog log, string msg, Type callerBoundary, IReadOnlyDictionary<string, object> properties)
        {
            if (log is null)
                return;

            var data = log.CreateEventData(Level.Debug, msg, callerBoundary, properties);
            log.Logger.Log(new LoggingEvent(data));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Fatal(this ILog log, string message, Exception exception = null)
        {
            if (log is null)
            {
                return;
            }
            LoggingEventData eventData =
                CreateEventData(log, Level.Fatal, message, null, null, exception);
            // No boundary is passed, so CreateEventData falls back to Extensions, the same
            // boundary the other wrappers use.
            Log(log.Logger, eventData);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Critical(this ILog log, string message, Exception exception = null)
        {
            if (log is null)
            {
                return;
            }
            LoggingEventData eventData =
                CreateEventData(log, Level.Critical, message, typeof(Extensions), null, exception);
            log.Logger.Log(new LoggingEvent(eventData));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Trace(this ILog log, string msg)
        {
            if (log is null)
                return;
            // log4net's Logger.Log checks whether the level is enabled itself.
            log.Logger.Log(typeof(Extensions), Level.Trace, msg, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Trace(this ILog log, string msg, Exception ex)
        {
            if (log is null)
                return;

            if (IsTraceEnabled(log))
                log.Logger.Log(typeof(Extensions), Level.Trace, msg, ex);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void TraceIfEnabled(this ILog log, string msg)
        {
            if (IsTraceEnabled(log))
                Trace(log, msg);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Verbose(this ILog log, string message)
        {
            if (log is null)
            {
                // With no logger, the message goes to this class's own logger at log4net's
                // internal debug level, prefixed with "Missing logger".
                LogNullLogger(message);
                return;
            }
            log.Logger.Log(typeof(Extensions), Level.Verbose, message, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [Obsolete]
        public static void Log(this ILog log, Level level, string message)
        {
            if (log is null)
            {
                LogNullLogger(message);
                return;
            }
            log.Logger.Log(typeof(Extensions), level, message, null);
        }

        private static void LogNullLogger(string message, Exception exception = null)
        {
            string messageLog = "Missing logger (message was: " + message + ")";

            log.Logger.Logger.Log(typeof(Extensions), Level.Log4Net_Debug, messageLog, exception);
        }

        #endregion ILog logging support

        #region PlatformFacts

        public static bool IsWin32(this OperatingSystem system) => system.Platform == PlatformID.Win32NT;

        public static bool IsUnix(this OperatingSystem system) => system.Platform == PlatformID.Unix;

        public static bool IsCygwin(this OperatingSystem system)
        {
            // The probe runs once and its outcome is cached in s_cygwinEnvironment, including false
            // after a failed start or a non-zero exit. Only a Unix platform launches uname -s;
            // every other platform resolves to false without starting a process.
            if (!s_cygwinEnvironment.HasValue)
            {
                bool isCygwin = false;
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var psi = new ProcessStartInfo("uname", "-s")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using var process = new Process() { StartInfo = psi };
                    {
                        if (!process.Start()) // failed to start; just resolve to false and don't 
                                              // let it try and run again (cache value)
                        {
                            // no op, but short circuit is fulfilled resolving the cygwin env to false below
                        }
                        else
                        {
                            // The exit code is checked before the output is read; a non-zero code
                            // resolves to false.
                            process.WaitForExit();
                            if (process.ExitCode != 0) // not 0; just resolve to false and don't
                                                       // let it try and run again (cache value)
                            {
                                // no op, but short circuit is fulfilled resolving the cygwin env to false below
                            }
                            else
                            {
                                var output = process.StandardOutput.ReadToEnd();
                                // The output is compared by prefix and ignoring case, so output
                                // that begins with CYGWIN_NT matches.
                                isCygwin = output.StartsWith("cygwin_nt", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
                s_cygwinEnvironment = isCygwin;
            }
            return s_cygwinEnvironment.Value;
        }

        #endregion PlatformFacts

        #region Reflection

        /// <summary>
        /// Gets the specified property from the current <see cref="Type"/> using all instance members, otherwise
        /// throws an <see cref="ArgumentException"/> if the property does not exist.
        /// </summary>
        public static PropertyInfo GetInstanceProperty(this Type type, string name)
            => GetProperty(type, name, MemberFlags);

        public static PropertyInfo GetInstanceProperty(this Type type, string name, BindingFlags flags)
        {
            BindingFlags consFlags = Consolidate(flags);
            return GetProperty(type, name, consFlags);
        }

        private static PropertyInfo GetProperty(Type type, string name, BindingFlags flags)
        {
            // Type.GetProperty throws AmbiguousMatchException when more than one property has this
            // name; a missing one becomes ArgumentException.
            var prop = type.GetProperty(name, flags);
            if (prop == null)
                throw new ArgumentException(string.Format("Type '{0}' does not have a property '{1}'", type, name));

            return prop;
        }

        public static PropertyInfo GetProperty(this Type type, string name)
            => GetProperty(type, name, BindingFlags.Instance | BindingFlags.Public);

        public static PropertyInfo[] GetProperties(this Type type)
            => type.GetProperties(BindingFlags.Instance | BindingFlags.Public);

        public static FieldInfo GetField(this Type type, string name)
           => type.GetField(name, BindingFlags.Instance | BindingFlags.Public);

        public static FieldInfo[] GetFields(this Type type)
            => type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        public static FieldInfo[] GetEnumFields(this Type type)
        {
            if (!type.IsEnum)
                throw new ArgumentException();
            // Type.GetFields() here is the instance method, not the extension of the same name,
            // because instance methods win over extensions. It therefore returns public static
            // fields too, and IsLiteral keeps the enum members and drops the instance value__
            // field.
            return type.GetFields().Where(x => x.IsLiteral).ToArray();
        }

        /// <summary>
        /// Gets all methods of the specified type that are <see cref="BindingFlags.Instance"/> by <see
        /// cref="string.Equals(string, string, StringComparison)"/> using unicode comparison.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceMethods(this Type type, string name, BindingFlags flags)
        {
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | flags))
            {
                // flags are OR'd with Instance | Public, so callers can widen the search but not
                // narrow it. Names are compared ordinally.
                if (name.Equals(method.Name, StringComparison.Ordinal)) yield return method;
            }
        }

        /// <summary>
        /// Gets all methods of the specified type that are <see cref="BindingFlags.Instance"/>.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceMethods(this Type type, BindingFlags flags) => type.GetMethods(BindingFlags.Instance | BindingFlags.Public | flags);

        /// <summary>
        /// Gets all methods of the specified type that are <see cref="BindingFlags.Instance"/>.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceMethods(this Type type)
            => type.GetMethods(BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Gets all methods of the specified type that are both <see cref="BindingFlags.Instance"/> and match the
        /// given <see cref="MemberInfo.Name"/> inside the <paramref name="type"/>.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceMethods(this Type type, string name)
        {
            Guard.NotNullOrWhitespace(name, nameof(name));
            // Names are compared ordinally, case included.
            return type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(x => x.Name == name);
        }

        /// <summary>
        /// Gets the specified instance <see cref="MethodInfo"/> by the given <paramref name="name"/>.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// The type '<paramref name="type"/>' does need contain an instance method named '<paramref name="name"/>'.
        /// </exception>
        public static MethodInfo GetInstanceMethod(this Type type, string name)
            => GetMethod(type, name, BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Gets the specified instance <see cref="MethodInfo"/> by the given <paramref name="name"/>.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// The type '<paramref name="type"/>' does need contain an instance method named '<paramref name="name"/>'.
        /// </exception>
        public static MethodInfo GetMethod(this Type type, string name)
            => GetMethod(type, name, BindingFlags.Instance | BindingFlags.Public);

        public static MethodInfo GetInstanceMethod(this Type type, string name, BindingFlags flags)
        {
            BindingFlags consFlags = Consolidate(flags);
            return GetMethod(type, name, consFlags);
        }

        private static BindingFlags Consolidate(BindingFlags userFlags)
            => ConsolidateMemberFlags(BindingFlags.Instance | BindingFlags.Public, userFlags);

        private static MethodInfo GetMethod(Type type, string name, BindingFlags flags)
        {
            // Type.GetMethod throws AmbiguousMatchException when overloads share the name; a
            // missing method becomes ArgumentException naming the type and the method.
            var method = type.GetMethod(name, flags);
            if (method == null)
                throw new ArgumentException(string.Format("Type '{0}' does not have a method '{1}'", type, name));

            return method;
        }

        /// <summary>
        /// Merges the API defaults with the caller's flags. Every caller shown passes Instance |
        /// Public as apiFlags, so caller flags can add to those two but never remove them, and the
        /// NonPublic branch is false for these callers.
        /// </summary>
        private static BindingFlags ConsolidateMemberFlags(BindingFlags apiFlags, BindingFlags userFlags)
        {
            BindingFlags consFlags = apiFlags | userFlags;
            if (apiFlags.HasFlag(BindingFlags.NonPublic) && !apiFlags.HasFlag(BindingFlags.Public))
                consFlags ^= BindingFlags.Public;

            return consFlags;
        }

        /// <summary>
        /// Gets a all methods that match the given <paramref name="name"/> in the current type <paramref
        /// name="type"/> and then also filters the resulting enumeration to match the desired <paramref
        /// name="genericParameters"/> to the <see cref="MethodInfo.GetGenericArguments()"/> results.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceGenericMethods(this Type type, string name, Type[] genericParameters)
        {
            IEnumerable<MethodInfo> methods = type.GetInstanceMethods(name);
            foreach (var method in methods)
            {
                if (method.IsGenericMethod)
                {
                    Type[] typeArgs = method.GetGenericArguments();
                    if (typeArgs.SequenceEqual(genericParameters)) yield return method;
                }
            }
        }

        public static MethodInfo GetInstanceGenericMethod(this Type type, string name, params Type[] genericParameters)
        {
            // SingleOrDefault gives null when nothing matches and throws InvalidOperationException
            // when more than one does.
            return type.GetInstanceGenericMethods(name, genericParameters).SingleOrDefault();
        }

        public static MethodInfo GetInstanceGenericMethod(this Type type, string name, Type[] genericParameters,
            params Type[] argumentTypes)
        {
            var methodsByGeneric = type.GetInstanceGenericMethods(name, genericParameters);
            IEnumerable<Type> methodParameterTypes;
            // With no argument types, exactly one generic candidate must exist, otherwise
            // NotImplementedException is thrown. With argument types, the parameter types must
            // match exactly and in order: (int, string) does not match (string, int).
            if (argumentTypes.Length != 0)
            {
                foreach (var method in methodsByGeneric)
                {
                    methodParameterTypes = from x in method.GetParameters()
                                           select x.ParameterType;

                    if (methodParameterTypes.SequenceEqual(argumentTypes))
                    {
                        return method;
                    }
                }
                throw new NotImplementedException();
            }
            // expect this to only have one entry
            else if (methodsByGeneric.Count() != 1)
            {
                throw new NotImplementedException();
            }
            return methodsByGeneric.First();
        }

        /// <summary>
        /// Gets a all methods that match the given <paramref name="name"/> in the current type <paramref name="type"/>.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceGenericMethods(this Type type, string name)
            => type.GetInstanceGenericMethods(name, 1);

        /// <summary>
        /// Gets a all methods that match the given <paramref name="name"/> in the current type <paramref
        /// name="type"/> and then also filters the resulting enumeration to match the given <paramref
        /// name="genericParamCount"/> to the <see cref="MethodInfo.GetGenericArguments()"/> results.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceGenericMethods(this Type type, string name,
            int genericParamCount)
        {
            if (genericParamCount < 0)
                throw new ArgumentOutOfRangeException(nameof(genericParamCount));
            // This counts the method's own generic parameters: Foo<TKey, TValue> has 2.
            return type.GetInstanceMethods(name).Where(x => x.IsGenericMethod
                && x.GetGenericArguments().Count() == genericParamCount);
        }

        /// <summary>
        /// Gets a all methods that match the given <paramref name="name"/> in the current type <paramref
        /// name="type"/> and then also filters the resulting enumeration to match the given <paramref
        /// name="genericParamCount"/> to the <see cref="MethodInfo.GetGenericArguments()"/> results and finally the
        /// <see cref="MethodBase.GetParameters()"/> are filtered to match the <paramref name="argCount"/> given.
        /// </summary>
        public static IEnumerable<MethodInfo> GetInstanceGenericMethods(this Type type, string name,
            int genericParamCount, int argCount)
        {
            if (argCount < 0) throw new ArgumentOutOfRangeException(nameof(argCount));
            return type.GetInstanceGenericMethods(name, genericParamCount).Where(x => x.GetParameters().Count() == argCount);
        }

        /// <summary>
        /// Gets a all methods that match the given <paramref name="name"/> in the current type <paramref
        /// name="type"/>, filters the resulting enumeration to match the given <paramref name="genericParamCount"/> to
        /// the <see cref="MethodInfo.GetGenericArguments()"/> finally the <see cref="MethodBase.GetParameters()"/> are
        /// filtered to match the <paramref name="argCount"/> given.
        /// </summary>
        public static MethodInfo GetInstanceGenericMethod(this Type type, string name,
            int genericParamCount, int argCount)
        {
            return GetInstanceGenericMethods(type, name, genericParamCount, argCount).SingleOrDefault();
        }

        public static T Invoke<T>(this MethodInfo @this, object target, params object[] arguments)
            => (T)@this.Invoke(target, arguments);

        public static MethodInfo GetInstanceGenericMethod(this Type type, string name, int genericParamCount)
        {
            return GetInstanceGenericMethods(type, name, genericParamCount).SingleOrDefault();
        }

        /// <summary>
        /// Gets a <see cref="BindingFlags.Instance"/> <see cref="MethodInfo"/> that matches the given parameter
        /// types, including the given <paramref name="flags"/>.
        /// </summary>
        public static MethodInfo GetInstanceMethod(this Type type, string name, BindingFlags flags, params Type[] types)
        {
            // flags are OR'd with Instance | Public, never reduced. A null binder means the
            // default binder, and parameter types must match the given types.
            return type.GetMethod(name, flags | BindingFlags.Instance
                | BindingFlags.Public, null, types, new ParameterModifier[] { });
        }

        public static MethodInfo GetInstanceMethod(this Type type, string name, params Type[] types)
        {
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public,
            null, types, new ParameterModifier[] { });
        }

        public static PropertyInfo[] GetInstanceProperties(this Type type,
            HierarchyOrder order = HierarchyOrder.BottomUp)
        {
            // BindingFlags.Default becomes Instance | Public once consolidated.
            return type.GetInstanceProperties(BindingFlags.Default, order).ToArray();
        }

        /// <summary>
        /// Determines whether an instance of <c>type</c> is inherited from the <paramref name="ancestorOrself"/> type,
        /// also determining if we're comparing the <paramref name="type"/> to itself togglable by the optional <paramref
        /// name="includeSelf"/> parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsInstanceOfType(this Type type, Type ancestorOrself, bool includeSelf)
            => (includeSelf || type != ancestorOrself) && ancestorOrself.IsAssignableFrom(type);

        public static PropertyInfo GetInstanceProperty(this Type type, string name,
            HierarchyOrder order = HierarchyOrder.TopDown)
        {
            // hierarchy DOES matter, as the first entry may overwrite existing nullability or other metadata
            return type.GetInstanceProperty(name, BindingFlags.Instance | BindingFlags.Public, HierarchyOrder.BottomUp);
        }

        public static PropertyInfo GetInstanceProperty(this Type type, string name,
            BindingFlags bindingFlags, HierarchyOrder order = HierarchyOrder.TopDown)
        {
            Guard.NotNullOrWhitespace(name, nameof(name));

            // Names are matched ordinally, case included. A missing property gives null here,
            // whereas GetProperty throws ArgumentException.
            return type.GetInstanceProperties(bindingFlags, order).FirstOrDefault(x => x.Name == name);
        }

        public static IEnumerable<PropertyInfo> GetInstanceProperties(this Type type,
            BindingFlags bindingFlags, HierarchyOrder order = HierarchyOrder.TopDown)
        {
            BindingFlags flags = Consolidate(bindingFlags);
            if (order == HierarchyOrder.None)
            {
                return type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            }
            else if (order == HierarchyOrder.TopDown)
            {
                return getTopDownProperties(type, flags);
            }
            else if (order == HierarchyOrder.BottomUp)
            {
                return GetBottomUpProperties(type, flags);
            }
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Yields lazily, most-derived type first, and each type contributes only its DeclaredOnly
        /// properties. For a class it then follows BaseType and stops before object. Overrides are
        /// not merged, so they show up once per level that declares them. For an interface it
        /// queues the inherited interfaces and skips any later property whose name was already
        /// yielded, so a redeclared member appears once.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetBottomUpProperties(Type type, BindingFlags flags)
        {
            System.Diagnostics.Debug.Assert(type != null);
            Type curType = type;
            List<Type> processed = new List<Type>();

            Queue<Type> queue = new Queue<Type>(new[] { type });
            // Only interfaces get a list; for classes it stays null and the null-conditional calls
            // below do nothing.
            List<PropertyInfo> existings = type.IsInterface ? new List<PropertyInfo>() : null;
            while (queue.Count > 0)
            {
                curType = queue.Dequeue();
                // A type reachable by more than one route is processed only once.
                if (processed.Contains(curType))
                {
                    continue;
                }
                processed.Add(curType);
                var all = curType.GetProperties(BindingFlags.DeclaredOnly | flags);
                for (var i = 0; i < all.Length; i++)
                {
                    var prop = all[i];
                    // this is an interface, ignore the PropertyInfo if it has already been added
                    if (type.IsInterface && existings?.Any(x => x.Name == prop.Name) == true)
                    {
                        continue;
                    }
                    existings?.Add(prop);
                    yield return prop;
                }

                if (type.IsInterface)
                {
                    // GetInterfaces on the starting type already lists every inherited interface,
                    // so queuing them again on each pass is absorbed by the processed check.
                    foreach (Type itf in type.GetInterfaces())
                        queue.Enqueue(itf);
                }
                else
                {
                    // add the next type to process the properties of
                    if (curType.BaseType != null && curType.BaseType != typeof(object))
                        queue.Enqueue(curType.BaseType);
                }
            }
        }

        /// <summary>
        /// Walks from the given type up to, but not including, object or ValueType, and returns
        /// base-level properties first. Each level is reversed once when it is appended, and the
        /// whole list is reversed again at the end. So levels come out base first, and each level
        /// keeps its declared order. Example: Derived declares c, d and Base declares a, b. After
        /// the loop final is d, c, b, a, and the result is a, b, c, d.
        /// </summary>
        private static PropertyInfo[] getTopDownProperties(Type type, BindingFlags flags)
        {
            List<PropertyInfo> final = new List<PropertyInfo>();
            Type curType = type;
            List<MethodInfo> unique = new List<MethodInfo>();
            bool nonPublic = flags.HasFlag(BindingFlags.NonPublic);
            while (curType != null && curType != typeof(object) && curType != typeof(ValueType))
            {
                var next = curType.GetProperties(BindingFlags.DeclaredOnly | flags).ToList();
                foreach (var prop in next.ToArray())
                {
                    // The getter is preferred and the setter is used only for a write-only
                    // property. nonPublic lets non-public accessors count when NonPublic was
                    // requested.
                    var method = prop.GetGetMethod(nonPublic) ?? prop.GetSetMethod(nonPublic);

                    if (method == null)
                    {
                        throw new NotImplementedException();
                    }

                    // ignore properties that have already been evaluated
                    if (unique.Contains(method.GetBaseDefinition()))
                    {
                        next.Remove(prop);
                        continue;
                    }
                    else
                    {
                        // The base definition of an override is recorded. Every lower level
                        // whose accessor has that base definition (a middle override or the
                        // declaring type) is then dropped, so only the most-derived override
                        // survives. A property redeclared with new is its own base
                        // definition, so both levels are kept.
                        var baseMethod = method.GetBaseDefinition();
                        if (baseMethod != method)
                        {
                            unique.Add(baseMethod);
                        }
                    }
                }
                next.Reverse();
                final.AddRange(next);

                curType = curType.BaseType;
            }
            final.Reverse();
            return final.ToArray();
        }

        public static FieldInfo[] GetInstanceFields(this Type type)
           => type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        public static FieldInfo GetInstanceField(this Type type, string name)
        {
            name = Guard.NotNullOrWhitespace(name, null, nameof(name));
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .SingleOrDefault(x => x.Name.EqualsOrd(name));
        }

        /// <summary>
        /// Gets all instance properties of the current <see cref="Type"/> that match the given <paramref
        /// name="filter"/>.
        /// </summary>
        public static PropertyInfo[] GetInstanceProperties(this Type type, Func<PropertyInfo, bool> filter)
            => type.GetInstanceProperties(BindingFlags.Instance | BindingFlags.Public, HierarchyOrder.BottomUp)
                    .Where(filter).ToArray();

        /// <summary>
        /// Determines if the given <paramref name="propertyInfo"/> contains a <paramref name="TAttribute"/> anywhere
        /// in its <see cref="MemberInfo.DeclaringType"/> hierarchy.
        /// </summary>
        /// <param name="attribute">The first instance of <paramref name="TAttribute"/> that was found.</param>
        /// <returns>
        /// <c>True</c> if the current <paramref name="inherit"/> instance has <paramref name="TAttribute"/>, <c>false</c> otherwise.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasCustomAttribute<TAttribute>(this ICustomAttributeProvider propertyInfo, bool inherit, [NotNullWhen(true)] out TAttribute attribute)
            where TAttribute : Attribute
        {
            attribute = default;
            // GetCustomAttributes returns TAttribute and its subclasses; only the first is
            // reported.
            var attrs = propertyInfo.GetCustomAttributes(typeof(TAttribute), inherit);
            if (attrs.Any())
                attribute = (TAttribute)attrs[0];
            return attribute != null;
        }

        /// <summary>
        /// Determines if the given <paramref name="propertyInfo"/> contains a <paramref name="TAttribute"/> anywhere
        /// in its <see cref="MemberInfo.DeclaringType"/> hierarchy.
        /// </summary>
        /// <param name="attribute">The first instance of <paramref name="TAttribute"/> that was found.</param>
        /// <returns>
        /// <c>True</c> if the current <paramref name="inherit"/> instance has <paramref name="TAttribute"/>, <c>false</c> otherwise.
        ///  </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool HasCustomAttribute<TAttribute>(this ICustomAttributeProvider propertyInfo, [NotNullWhen(true)] out TAttribute attribute)
            where TAttribute : Attribute => propertyInfo.HasCustomAttribute(true, out attribute);

        /// <summary>
        /// Determines if the given <paramref name="propertyInfo"/> contains a <paramref name="TAttribute"/> anywhere
        /// in its <see cref="MemberInfo.DeclaringType"/> hierarchy.
        /// </summary>
        /// <returns>
        /// <c>True</c> if the current <paramref name="inherit"/> instance has <paramref name="TAttribute"/>, <c>false</c> otherwise.
        ///  </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasCustomAttribute<TAttribute>(this ICustomAttributeProvider propertyInfo, bool inherit)
            where TAttribute : Attribute
        {
            return propertyInfo.HasCustomAttribute<TAttribute>(inherit, out var _);
        }

        /// <summary>
        /// Determines if the given <paramref name="propertyInfo"/> contains a <paramref name="TAttribute"/> anywhere
        /// in its <see cref="MemberInfo.DeclaringType"/> hierarchy.
        /// </summary>
        /// <param name="attribute">The first instance of <paramref name="TAttribute"/> that was found.</param>
        /// <returns>
        /// <c>True</c> if the current <paramref name="inherit"/> instance has <paramref name="TAttribute"/>, <c>false</c> otherwise.
        ///  </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool HasCustomAttribute<TAttribute>(this ICustomAttributeProvider propertyInfo)
            where TAttribute : Attribute
        {
            // Unlike the out-only overload above, inherit is false here, so attributes on base
            // members are not found.
            return propertyInfo.HasCustomAttribute<TAttribute>(false, out var _);
        }

        /// <summary>
        /// Determines whether the type is any value type that is not a primitive or enum type.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsStruct(this Type type)
        {
            // Decimal, DateTime and Nullable<T> count as structs, since they are value types that
            // are neither enums nor primitives.
            return type.IsValueType && !type.IsEnum && !type.IsPrimitive;
        }

        /// <summary>
        /// Determines if the type is a normal type or a struct, a known collection of structs used for runtime
        /// performance improvement, <see langword="false"/> for anything else.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsClassOrStruct(this Type type)
        {
            // string is excluded even though it is a class.
            return (type.IsClass && type != typeof(string)) || type.IsStruct();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsStatic(this Type type)
        {
            // A C# static class is emitted as abstract and sealed, which is what this tests.
            return type.IsClass && type.IsAbstract && type.IsSealed;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNumber(this Type type, bool includeFloating = false)
        {
            // Type.GetTypeCode reports an enum by its underlying integral type, so enum types
            // count as numbers here. Decimal, Char and Boolean never count, even with
            // includeFloating.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return true;
                case TypeCode.Single:
                case TypeCode.Double:
                    return includeFloating;
                default:
                    return false;
            }
        }

        public static bool IsEnumerable(this Type type, Type itemType)
        {
            return typeof(IEnumerable<>).MakeGenericType(itemType).IsAssignableFrom(type);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsEnumerable(this Type type, out Type[] itemTypes)
        {
            List<Type> ts = null;
            itemTypes = null;
            // GetInterfaces on an interface does not include the interface itself, so
            // IEnumerable<T> has to be matched directly.
            if (type.IsInterface && type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                itemTypes = new[] { type.GetGenericArguments()[0] };
                return true;
            }
            // A type that implements IEnumerable<T> for several T reports all of them. Example: a
            // class implementing both IEnumerable<int> and IEnumerable<string> returns both item
            // types.
            foreach (Type t in type.GetInterfaces())
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    if (ts is null) ts = new List<Type>();
                    ts.Add(t.GetGenericArguments()[0]);
                }
            }
            if (ts != null)
            {
                itemTypes = ts.ToArray();
                return true;
            }
            else
                return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsEnumerable(this Type type)
        {
            return typeof(IEnumerable).IsAssignableFrom(type);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsEnumerable<T>(this Type type)
        {
            return typeof(IEnumerable<T>).IsAssignableFrom(type);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNullable(this Type type)
        {
            return type.IsNullable(out var _);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNullable(this Type type, out Type underlyingType)
        {
            underlyingType = null;
            // Only Nullable<T> qualifies; reference types return false even though they accept
            // null.
            if (type.IsGenericType &&
                typeof(Nullable<>) == type.GetGenericTypeDefinition())
            {
                underlyingType = type.GetGenericArguments()[0];
            }
            return underlyingType != null;
        }

        /// <summary>
        /// Gets the underlying type argument of the <see cref="Nullable{T}"/> instance.
        /// </summary>
        public static Type GetNullableUnderlyingType(this Type type)
        {
            if (!type.IsNullable()) throw new ArgumentException();
            return type.GetGenericArguments()[0];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsOut(this ParameterInfo parameter) => parameter.IsOutParameter();

        /// <summary>
        /// Out parameters are also by-ref, so they are excluded; in parameters are by-ref and not
        /// out, so they count as ref.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsRef(this ParameterInfo parameter) => parameter.ParameterType.IsByRef && !parameter.IsOut;

        public static IEnumerable<T> GetFieldValues<T>(this Type type)
        {
            // Only public static fields declared on this type are returned; without
            // FlattenHierarchy, inherited statics are left out. Enum members and constants are
            // public static fields, so they are included. GetValue(null) works because the fields
            // are static.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (typeof(T).IsAssignableFrom(field.FieldType))
                {
                    yield return (T)field.GetValue(null);
                }
            }
        }

        /// <summary>
        /// Gets the value of the given property as an instance of type T.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T GetValue<T>(this FieldInfo property, object instance)
            => (T)property.GetValue(instance);

        /// <summary>
        /// Gets the value of the given property as an instance of type T.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T GetValue<T>(this PropertyInfo property, object instance)
            => (T)property.GetValue(instance);

        /// <summary>
        /// Gets the value of the given property as an instance of type T.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T GetValue<T>(this PropertyInfo property) => (T)property.GetValue(null);

        /// <summary>
        /// Aggressively gets the file path for this executing assembly instance by converting its <see
        /// cref="Assembly.CodeBase"/> to a local path by <see cref="Uri.LocalPath"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetLocation(this Assembly assembly) => new Uri(assembly.CodeBase).LocalPath;

        /// <summary>
        /// Aggressively gets the path for this executing assembly instance by getting its <see
        /// cref="Assembly.CodeBase"/> and then getting its parent directory by <see cref="Path.GetDirectoryName"/>
        /// after converting the result to a local path by <see cref="Uri.LocalPath"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetDirectory(this Assembly assembly) => Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);

        /// <summary>
        /// Aggressively gets the file path of the assembly that this type is implemented in by converting its
        /// <see cref="Assembly.CodeBase"/> to a local path by <see cref="Uri.LocalPath"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetAssemblyLocation(this Type type) => new Uri(type.Assembly.CodeBase).LocalPath;

        /// <summary>
        /// Aggressively gets the directory that this implementing assembly instance is hosted in by getting its
        /// <see cref="Assembly.CodeBase"/> and then getting its parent directory by <see
        /// cref="Path.GetDirectoryName"/> after converting the result to a local path by <see cref="Uri.LocalPath"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string GetAssemblyDirectory(this Type type) => Path.GetDirectoryName(new Uri(type.Assembly.CodeBase).LocalPath);

        /// <summary>
        /// Obtains all exported types and filters all <see langword="null"/> values if a <see
        /// cref="TypeLoadException"/> was thrown during execution.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Type[] SafeGetExportedTypes(this Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException ex) when (ex.Types != null)
            {
                // When some types fail to load, the exception still carries the ones that loaded,
                // with nulls in place of failures; those are kept. If Types is null the filter is
                // false and the exception propagates.
                types = ex.Types.Where(x => x != null).ToArray();
            }

            return types;
        }

        /// <summary>
        /// Obtains all types and filters all <see langword="null"/> values if a <see
        /// cref="TypeLoadException"/> was thrown during execution.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Type[] SafeGetTypes(this Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex) when (ex.Types != null)
            {
                types = ex.Types.Where(x => x != null).ToArray();
            }

            return types;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsReferenceAssembly(this Assembly assembly) => assembly.GetCustomAttributes().OfType<ReferenceAssemblyAttribute>().Any();

        #endregion Reflection

        #region SecureString

        public static bool IsPresent([NotNullWhen(true)] this SecureString secureString) => !secureString.IsMissing();

        /// <summary>
        /// A SecureString of length 0 counts as missing, the same as null.
        /// </summary>
        public static bool IsMissing([NotNullWhen(false)] this SecureString secureString) => secureString == null || secureString.Length == 0;

        /// <remarks>
        /// Only use when it no longer matters if the value is somewhat leaked after usage.
        /// </remarks>
        public static byte[] GetUnicodeBytes(this SecureString value)
        {
            var all = value.GetUnicodeChars();
            // Encoding.Unicode is UTF-16 little-endian, and GetBytes adds no byte-order mark, so n
            // chars give 2n bytes.
            return Encoding.Unicode.GetBytes(all.ToArray());
        }

        /// <summary>
        /// As an iterator, this makes the unmanaged copy on the first MoveNext, not on the call.
        /// The copy is zeroed and freed only when enumeration finishes or the enumerator is
        /// disposed. foreach and ToArray dispose it; an abandoned, manually driven enumerator keeps
        /// the plain-text copy alive.
        /// </summary>
        public static IEnumerable<char> GetUnicodeChars(this SecureString value)
        {
            IntPtr bts = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                for (var i = 0; i < value.Length; i++)
                {
                    // UTF-16 code units are two bytes each, so char i sits at byte offset i * 2.
                    // value.Length counts code units, so a surrogate pair yields two chars.
                    var offset = i * 2;
                    char ch = (char)Marshal.ReadInt16(bts, offset);
                    yield return ch;
                }
            }
            finally
            {
                if (bts != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(bts);
            }
        }

        /// <summary>
        /// Safely converts the given <see cref="SecureString"/> instance to a normal <see cref="string"/> instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [return: NotNullIfNotNull("value")]
        public static string? ToManagedString(this SecureString value)
        {
            // An empty SecureString also yields null, not "", so the result cannot tell empty from
            // null.
            if (value == null) return null;
            else if (value.Length == 0) return null;
            IntPtr str = IntPtr.Zero;
            try
            {
                // The unmanaged copy is zeroed and freed in finally even if PtrToStringUni throws.
                // The returned managed string stays in memory until it is collected.
                str = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(str);
            }
            finally
            {
                if (str != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(str);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static SecureString ToSecureString(this string str)
        {
            // Null or empty input gives null, not an empty SecureString. The returned instance is
            // not read-only, and the caller owns and disposes it.
            if (string.IsNullOrEmpty(str)) return null;
            var sec = new SecureString();

            foreach (var ch in str)
            {
                sec.AppendChar(ch);
            }
            return sec;
        }

        #endregion SecureString

        #region Guid

        /// <summary>
        /// Guid.Empty counts as missing; the nullable overload also treats null as missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsMissing(this Guid guid) => guid == Guid.Empty;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsMissing(this Guid? guid) => !guid.HasValue || guid.Value.IsMissing();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsPresent(this Guid guid) => !guid.IsMissing();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsPresent(this Guid? guid) => guid != null && !guid.Value.IsMissing();

        #endregion Guid

        #region String

        /// <summary>
        /// A whitespace-only string counts as missing, so IsPresent("  ") is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsMissing([NotNullWhen(false)] this string str) => string.IsNullOrWhiteSpace(str);

        /// <summary>
        /// A null, empty or whitespace-only str is replaced by fallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string IfMissing(this string str, string fallback) => str.IsMissing() ? fallback : str;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string Join(this string[] str, string separator)
        {
            // A null or empty array gives "" rather than an exception.
            if (str is null || str.Length == 0) return string.Empty;
            return string.Join(separator, str);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNullOrEmpty(this SecureString str) => str == null || str.Length == 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNullOrEmpty([NotNullWhen(false)] this string str) => string.IsNullOrEmpty(str);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsNullOrWhiteSpace([NotNullWhen(false)] this string str) => string.IsNullOrWhiteSpace(str);

        /// <summary>
        /// A non-null string of only whitespace, or "", is true; null is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsEmptyOrWhitespace(this string str) => str != null && (str.Length == 0 || str.IsWhitespace());

        /// <summary>
        /// "" counts as whitespace because All over no characters is true; null is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsWhitespace(this string str) => str != null && str.All(x => char.IsWhiteSpace(x));

        /// <summary>
        /// A blank string maps to Guid.Empty. Any other text must parse as a Guid, or the
        /// constructor throws FormatException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Guid AsGuid(this string str) => str.IsMissing() ? Guid.Empty : new Guid(str);

        /// <summary>
        /// A blank string maps to null; other text must parse as a Guid.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Guid? AsNullableGuid(this string str) => str.IsMissing() ? default(Guid?) : new Guid(str);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsPresent([NotNullWhen(true)] this string str) => !str.IsMissing();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsEmpty(this string str)
        {
            Guard.NotNull(str, nameof(str));
            // null throws through the guard. Unlike IsMissing, whitespace does not count as empty
            // here.
            return str == string.Empty;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string TrimEnd(this string str, int number)
        {
            if (number < 0) throw new ArgumentException();
            if (number == 0) return str;
            // number must not exceed str.Length, or Substring throws ArgumentOutOfRangeException.
            return str.Substring(0, str.Length - number);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string TrimEnd(this string str, string value)
        {
            // Only one trailing occurrence is removed: "file.txt.txt" minus ".txt" is "file.txt".
            // EndsWith(string) uses the current culture. A blank value returns str unchanged.
            if (value.IsMissing() || !str.EndsWith(value)) return str;
            return str.TrimEnd(value.Length);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string Format(this string str, IReadOnlyDictionary<string, object> dict)
        {
            if (str is null)
            {
                throw new ArgumentNullException(nameof(str));
            }
            // A whitespace-only string, a null dictionary or an empty dictionary returns str as it
            // is; only a null str throws.
            if (!str.IsMissing() && dict != null && dict.Count != 0)
            {
                var final = str;
                foreach (var pair in dict)
                {
                    // Keys are trimmed and wrapped in braces, so the key " name " replaces
                    // "{name}". A null value leaves its placeholder untouched: "{a}-{b}" with a =
                    // 1 and b = null gives "1-{b}". Replacements run in dictionary order on the
                    // growing result, so a value that itself contains a placeholder can be
                    // replaced by a later key.
                    var newKey = "{" + pair.Key.Trim() + "}";
                    if (pair.Value != null)
                        final = final.Replace(newKey, pair.Value?.ToString() ?? string.Empty);
                }
                return final;
            }
            return str;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string Repeat(this char ch, int number)
        {
            return new string(ch, number);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string Repeat(this string str, int number)
        {
            Guard.NotNullOrEmpty(str, nameof(str));
            if (number < 0)
                throw new ArgumentOutOfRangeException(nameof(number));
            // The capacity is str.Length * number. Example: "ab" repeated 3 times gives capacity 6
            // and "ababab"; number 0 gives "".
            return new StringBuilder(str.Length * number).Insert(0, str, number).ToString();
        }

        [DebuggerStepThrough]
        public static int IndexOfAny(this string str, IEnumerable<string> strs)
            => str.IndexOfAny(strs, out var _);

        [DebuggerStepThrough]
        public static int IndexOfAny(this string str, IEnumerable<string> strs, out string matched)
        {
            matched = null;
            foreach (var s in strs)
            {
                if (s.IsNullOrEmpty()) continue;
                // The first entry of strs that occurs anywhere wins, not the earliest position.
                // Example: "abcd" with "cd", "ab" returns 2 with matched "cd". IndexOf(string)
                // compares using the current culture. Null and empty entries are skipped because
                // an empty string would always match at 0.
                var idx = str.IndexOf(s);
                if (idx >= 0)
                {
                    matched = s;
                    return idx;
                }
            }
            return -1;
        }

        [DebuggerStepThrough]
        public static bool StartsWithAny(this string str, params string[] strs)
            => str.StartsWithAny(StringComparison.Ordinal, strs);

        [DebuggerStepThrough]
        public static bool StartsWithAny(this string str, StringComparison stringComparison, params string[] strs)
        {
            Guard.NotNullOrWhitespace(str, nameof(str));
            if (strs != null && strs.Length == 0)
                return false;

            // Empty entries are skipped because StartsWith with an empty string is always true.
            return strs.Any(x => !x.IsNullOrEmpty() && str.StartsWith(x, stringComparison));
        }

        /// <summary>
        /// “Adds quotation marks around <paramref name="str"/>.”
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string Quote(this string str)
        {
            if (str is null) return null;
            return "\"" + str + '"';
        }

        /// <summary>
        /// “Adds single quotation marks around <paramref name="str"/>.”
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string SQuote(this string str)
        {
            if (str is null) return null;
            return '\'' + str + '\'';
        }

        /// <summary>
        /// “Adds single quotation marks around <paramref name="strs"/>.”
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<string> SQuote(this IEnumerable<string> strs)
        {
            if (strs is null) return null;
            return strs.Select(x => x.SQuote());
        }

        /// <summary>
        /// “Adds quotation marks around <paramref name="strs"/>.”
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IEnumerable<string> Quote(this IEnumerable<string> strs)
        {
            if (strs is null) return null;
            return strs.Select(x => x.Quote());
        }

        /// <summary>
        /// Non-letters such as digits pass. "" counts as lowercase; null does not.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsLowercase(this string str) => str != null && str.All(x => !char.IsLetter(x) || char.IsLower(x));

        private static string[] s_whitespaceStrings = new string[] { " ", "\r\n", "\r", "\n" };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string[] Split(this string str, bool removeEmptyEntries)
        {
            var opt = removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;
            // String.Split tries separators in array order at each position, so "\r\n" is taken as
            // one break before "\r" or "\n" could split it and leave an empty entry. Tabs are not
            // separators. Example: "a  b" gives "a", "", "b" unless removeEmptyEntries is true.
            return str.Split(s_whitespaceStrings, opt);
        }

        public static string[] Split(this string str, char ch, StringSplitOptions options)
        {
           return str.Split(new char[]{ ch }, options);
        }

        #endregion String

        #region Async/Threading/Ect.

        public static TimeoutCancellationToken AsTimer(this TimeSpan span)
        {
            // The interval is in milliseconds. AutoReset is false, so Elapsed fires at most once
            // per start.
            var timer = new System.Timers.Timer(span.TotalMilliseconds) { AutoReset = false };
            var cts = Pools.CancellationTokenSource.Get();
            timer.Elapsed += (_, _) => cts.Cancel();
            timer.Start();
            return new TimeoutCancellationToken(cts.Token, timer);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T RethrowOrGetResult<T>(this Task<T> task, TaskCompletionSource<T> tcs)
        {
            rethrowOrGetResultInternal(task, tcs, tcs.SetResult);
            return task.Result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T RethrowOrGetResult<T>(this Task<T> task, TaskCompletionSource<T> tcs, Action<T> onCompleted)
        {
            // onCompleted sees the result before tcs completes, so code awaiting tcs.Task cannot
            // run ahead of it.
            rethrowOrGetResultInternal(task, tcs, result =>
            {
                onCompleted?.Invoke(result);
                tcs.SetResult(task.Result);
            });
            return task.Result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void RethrowOrGetResult(this Task task, TaskCompletionSource tcs) => task.RethrowOrGetResult(tcs, () => { });

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Rethrow<T>(this Task task, TaskCompletionSource<T> tcs)
        {
            if (task.IsFaulted)
            {
                // An AggregateException with exactly one inner exception is replaced by that inner
                // one, so both tcs and the caller see the original exception type.
                var faultEx = task.Exception?.Unwrap();
                tcs.SetException(faultEx);
                throw faultEx;
            }
            if (task.IsCanceled)
            {
                tcs.SetCanceled();
                throw new TaskCanceledException(task);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void RethrowOrGetResult(this Task task, TaskCompletionSource tcs, Action onCompleted)
        {
            rethrowOrGetResultInternal(task, tcs, _ => { });
            try
            {
                onCompleted?.Invoke();
                tcs.TrySetCompleted();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }

        private static void rethrowOrGetResultInternal<T>(this Task task, TaskCompletionSource<T> tcs,
            Action<T> onCompleted)
        {
            // Rethrow runs first, so a faulted or canceled task completes tcs with that outcome
            // and throws before any result is read.
            task.Rethrow(tcs);
            T result = default(T);
            Type kind = task.GetType();
            // A task that is no Task<T> (a plain Task, an async method's task) and the WhenAll
            // promise skip the result read and pass default(T) to onCompleted. A Task<T> has its
            // result read through GetResult.
            if (task is Task<T> && !isWhenAllPromiseOfTask(kind))
                result = (T)task.GetResult();
            onCompleted(result);
        }

        /// <summary>
        /// The WhenAll promise type is not public, so it is recognised as a type nested in Task
        /// with that exact name. string.Equals compares ordinally, case included.
        /// </summary>
        private static bool isWhenAllPromiseOfTask(Type tp) => tp.IsNested &&
                tp.DeclaringType == typeof(Task) && string.Equals(tp.Name, "WhenAllPromise");

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T RethrowOrGetResult<T>(this Task<T> task)
        {
            // These checks come before Result because Result on a faulted task throws the
            // AggregateException wrapper; here the single inner exception is surfaced instead.
            // Result still blocks while the task is running.
            if (task.IsFaulted)
                throw ExceptionHelper.GetException(task.Exception.Unwrap());
            if (task.IsCanceled)
                throw new TaskCanceledException(task);
            return task.Result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Exception Unwrap(this Exception ex, bool @throw = false)
        {
            if (ex is null) return ex;
            Exception newEx = ex;
            // Only one level is removed, and only when there is exactly one inner exception. An
            // aggregate with two inner exceptions stays as it is. A null argument comes back as
            // null even when @throw is set.
            if (ex is AggregateException aex && aex.InnerExceptions.Count == 1)
            {
                newEx = aex.InnerExceptions[0];
            }
            if (@throw)
                throw newEx;
            return newEx;
        }

        /// <summary>
        /// Lets a sequence of tasks be awaited directly with await.
        /// </summary>
        public static TaskWhenFinishesAwaiter GetAwaiter(this IEnumerable<Task> tasks) => tasks.WhenAll();

        /// <summary>
        /// Creates a task that will complete when all of the <seealso cref="Task"/> objects in an enumerable
        /// collection have sfinished.
        /// </summary>
        public static TaskWhenFinishesAwaiter WhenAll(this IEnumerable<Task> tasks)
        {
            Guard.NotNull(tasks, nameof(tasks));

            // ToArray enumerates the sequence once, so a lazy query that starts tasks starts each
            // of them only once.
            return new TaskWhenFinishesAwaiter(tasks?.ToArray() ?? new Task[0]);
        }

        /// <summary>
        /// The TimeSpan is truncated to whole milliseconds, so 1.9 ms becomes 1.
        /// Timeout.InfiniteTimeSpan converts to -1, which WaitAny treats as infinite.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void WaitOne(this WaitHandle handle, TimeSpan timeout, CancellationToken cancellationToken)
            => handle.WaitOne((int)timeout.TotalMilliseconds, cancellationToken);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void WaitOne(this WaitHandle handle, int msTimeout, CancellationToken cancellationToken)
        {
            // WaitAny returns 0 when handle is signalled and 1 when the token is cancelled. If
            // both are already set, the lower index wins, so the handle is taken and nothing is
            // thrown.
            var idx = WaitHandle.WaitAny(new[] { handle, cancellationToken.WaitHandle }, msTimeout);
            if (idx == 1)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Determines if this <see cref="ManualResetEvent"/> is in a set state.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsSet(this WaitHandle @event)
        {
            // A zero timeout polls without blocking. On an AutoResetEvent, Semaphore or Mutex a
            // true result also consumes the signal or takes ownership, so the check changes the
            // handle's state; a ManualResetEvent is left as it was.
            return @event.WaitOne(0);
        }

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Enter(this WaitHandle handle, int msTimeout)
        {
            // -1 waits forever and 0 tests once; false becomes TimeoutException.
            if (!handle.WaitOne(msTimeout))
                throw new TimeoutException();
        }

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Enter(this WaitHandle handle, long msTimeout) => handle.Enter((int)msTimeout);

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Enter(this SemaphoreSlim handle, TimeSpan timeout, CancellationToken cancellation = default)
        {
            // Wait returns false on timeout, which becomes TimeoutException; a cancelled token
            // throws OperationCanceledException instead.
            if (!handle.Wait(timeout, cancellation))
                throw new TimeoutException();
        }

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Enter(this SemaphoreSlim handle, long msTimeout, CancellationToken cancellation = default)
            => handle.Enter((int)msTimeout, cancellation);

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Enter(this SemaphoreSlim handle, int msTimeout, CancellationToken cancellation = default)
            => handle.Enter(msTimeout, cancellation, null);

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static void Enter(this SemaphoreSlim handle, int msTimeout, CancellationToken cancellation = default,
            LogWrapper log = null)
        {
            // use a default time out
            if (msTimeout == 0) msTimeout = 200;
            // Because 0 was replaced by 200 above, a zero timeout waits up to 200 ms instead of
            // testing once; -1 still waits without limit. Cancellation throws
            // OperationCanceledException from Wait, not TimeoutException.
            if (log?.IsVerboseEnabled == true) log.Verbose("Acquiring lock '" + handle.AvailableWaitHandle.ToHex() + "'");
            if (!handle.Wait(msTimeout, cancellation))
                throw new TimeoutException();
            if (log?.IsVerboseEnabled == true) log.Verbose("lock '" + handle.AvailableWaitHandle.ToHex() + "' acquired");
        }

        /// <summary>
        /// Enters the <see cref="WaitHandle"/> if it's not locked already, then throws a <see cref="TimeoutException"/>
        /// if it exceeds the timeout given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Enter(this ManualResetEventSlim @event, long timeout)
        {
            Guard.PositiveArgument(timeout, true, nameof(timeout));
            if (log?.IsVerboseEnabled == true) log.Verbose("Acquiring lock '" + @event.WaitHandle.ToHex() + "'");
            // Waiting does not reset the event, so once it is set every caller passes. The long
            // timeout is cast to int, and the tracing uses this class's own logger.
            if (!@event.Wait((int)timeout))
                throw new TimeoutException();
            if (log?.IsVerboseEnabled == true) log.Verbose("lock '" + @event.WaitHandle.ToHex() + "' acquired");
        }

        /// <summary>
        /// Prints the OS handle with at least eight hex digits.
        /// </summary>
        public static string ToHex(this WaitHandle handle, int count = 8) => handle.Handle.ToHex(count);

        #endregion Async/Threading/Ect.

        #region XmlDocument

        public static string GetText(this XmlDocument document) => document.ToString(new XmlWriterSettings());

        public static string GetText(this XmlDocument document, XmlWriterSettings settings) => document.ToString(settings);

        public static string ToString(this XmlDocument document, XmlWriterSettings settings)
        {
            // Null settings fall back to the defaults.
            settings = settings ?? new XmlWriterSettings();
            StringBuilder sb = new StringBuilder();
            // A writer over a StringBuilder writes UTF-16, and the XML declaration says so
            // whatever Encoding the settings name. The writer buffers, so it is flushed before the
            // builder is read.
            using (var writer = XmlWriter.Create(sb, settings))
            {
                document.Save(writer);
                writer.Flush();
                return sb.ToString();
            }
        }

        #endregion XmlDocument

        public static void SetAsyncCancelled<T>(this TaskCompletionSource<T> tcs, CancellationToken cancellationToken)
        {
            // Continuations on tcs.Task may run inline on the thread that completes it. Queuing
            // the completion to the thread pool keeps them off the caller's thread. The Try form
            // makes completing an already finished source a silent no-op.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => tcs.TrySetCanceled(cancellationToken));
        }

        public static void SetAsyncException<T>(this TaskCompletionSource<T> tcs, Exception exception)
        {
            // Queued for the same reason as SetAsyncCancelled; a source that is already complete
            // ignores it.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => tcs.TrySetException(exception));
        }

        public static void SetAsyncCompleted(this TaskCompletionSource<VoidResult> tcs)
            => tcs.SetAsyncResult(new VoidResult());

        public static void SetAsyncResult<T>(this TaskCompletionSource<T> tcs, T result)
        {
            // Queued so continuations do not run on the caller's thread; a source that is already
            // complete ignores the result.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => tcs.TrySetResult(result));
        }
    }
}
