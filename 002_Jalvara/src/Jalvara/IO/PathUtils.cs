using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Jalvara;
using Jalvara.Infrastructure;

using static System.Environment;

namespace Jalvara.IO
{
    /// <summary>
    /// Static helper class for performing path based IO
    /// string function.
    /// </summary>
    public static class PathUtils
    {
        #region Static fields

        /// <summary>
        /// Cached once; IsValidPath checks every character against it.
        /// </summary>
        private static readonly char[] s_invalidPathChars =
            Path.GetInvalidPathChars();

        /// <summary>
        /// A string that contains all of the available directory separators 
        /// supported by the platform.
        /// </summary>
        public const string DirectorySeparator = @"\";

        /// <summary>
        /// Alternative directory separator. Forward slash is supported in 
        /// windows as well.
        /// </summary>
        public const string AltDirectorySeparator = @"/";

        /// <summary>
        /// On Win32, FindExe tries these extensions in this order after the bare name.
        /// </summary>
        private static readonly string[] Win32ExeExtensions =
            new string[]
            {
                ".exe",
                ".cmd"
            };

        #endregion

        #region Static properties

        private static IFileSystem
            s_fileSystem;

        private static
            PathHelper s_pathHelper;

        private static StringComparison
            PathComparison = PlatformAbstraction.Instance.IsWin32 ?
                StringComparison.OrdinalIgnoreCase :
                StringComparison.Ordinal;

        /// <summary>
        /// Static initializers run in textual order, so PathComparison must stay above this field.
        /// Both are fixed at type initialization from the platform, unlike DefaultComparison, which
        /// follows FileSystem.IgnoreCase on every call.
        /// </summary>
        private static 
            bool CaseSensitiveComparison = PathComparison != 
                StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// A new array is built on each access, so a replaced FileSystem is honored.
        /// </summary>
        private static char[] 
            DirectorySeparatorChars =>
                new char[]
                {
                    FileSystem.DirectorySeparatorChar,
                    FileSystem.AltDirectorySeparatorChar
                };

        internal static StringComparison 
            DefaultComparison =>
                FileSystem.IgnoreCase ?
                    StringComparison.OrdinalIgnoreCase :
                    StringComparison.Ordinal;

        internal static IFileSystem FileSystem
        {
            // Falls back to the shared default instance until a different one is assigned.
            get =>
                s_fileSystem ??=
                    Jalvara.IO.FileSystem.Instance;

            set => s_fileSystem = value;
        }

        private static PathHelper
            Helper
        {
            get
            {
                // Built on the default file-system instance, not on a value assigned through
                // FileSystem.
                if (s_pathHelper == null)
                    s_pathHelper = new PathHelper(Jalvara.IO.FileSystem.Instance);

                return s_pathHelper;
            }
        }

        #endregion

        #region Static props

        /// <summary>
        /// Windows path limit.
        /// </summary>
        public static int
            MaxPath => 260;

        /// <summary>
        /// PATH is read and split on each access, so later changes to the variable are seen. Empty
        /// entries are kept, and Path.Combine with an empty entry yields the bare name, resolved
        /// against the current directory.
        /// </summary>
        static IEnumerable<string>
            Paths => 
                Environment
                    .GetEnvironmentVariable("PATH")
                    .Split(Path.PathSeparator);

        #endregion

        private static string GetExeName(string fname)
        {
            Guard.NotNullOrWhitespace(fname, nameof(fname));

            string exename = fname.Trim();

            if (PlatformAbstraction.Instance.IsWin32)
            {
                var ext = Path.GetExtension(fname);

                // On Win32, ".exe" is appended unless the extension is exactly ".exe". So "tool"
                // becomes "tool.exe", and "tool.cmd" becomes "tool.cmd.exe".
                if (ext != ".exe") exename += ".exe";
            }

            return exename;
        }

        /// <summary>
        /// Attempts to find an executable file on the os path.
        /// </summary>
        /// <param name="fname">The name of the file</param>
        /// <param name="exePath"><c>null</c> or the full path to the file.</param>
        /// <returns><c>true</c> if the file was found, false otherwise.</returns>
        public static bool TryFindFile(string fname, string[] path, out string exePath)
        {
            Guard.NotNullOrWhitespace(fname, nameof(fname));
            Guard.NotNull(path);

            // Entries are searched in order and the first existing file wins; the result is made
            // absolute. An absolute fname makes Path.Combine return it unchanged for every entry.
            foreach (var item in path)
            {
                var fullPath = Path.Combine(item, fname);

                if (File.Exists(fullPath))
                {
                    exePath = Path.GetFullPath(fullPath);

                    return true;
                }
            }

            exePath = null;

            return false;
        }

        public static bool TtryFindExe(string fname, out string exePath)
        {
            return TryFindExe(fname, Paths, out exePath);
        }

        /// <summary>
        /// Attempts to find an executable file <paramref name="fname"/> on the <paramref name="paths"/> provided.
        /// </summary>
        /// <param name="fname">The file name.</param>
        /// <param name="path">An array of paths to search and match on.</param>
        /// <param name="exePath">The path to the executable istelf.</param>
        /// <returns>A boolean value that indicates whether the file was added to the output parameter exePath.</returns>
        public static bool TryFindExe(string fname, IEnumerable<string> paths, out string exePath)
            => TryFindExe(fname, paths, x => true, out exePath);


        /// <summary>
        /// Attempts to find an executable file <paramref name="fname"/> on the <paramref name="paths"/> provided.
        /// </summary>
        /// <param name="fname">The file name.</param>
        /// <param name="path">An array of paths to search and match on.</param>
        /// <param name="exePath">The path to the executable istelf.</param>
        /// <returns>A boolean value that indicates whether the file was added to the output parameter exePath.</returns>
        public static bool TryFindExe(string fname,
                                      IEnumerable<string> paths,
                                      Func<string, bool> action,
                                      out string exePath)
        {
            Guard.NotNullOrEmpty(paths);
            Guard.NotNull(action);

            string exename = GetExeName(fname);
            exePath = null;

            foreach (var item in paths)
            {
                var fullPath = Path.Combine(item, exename);

                // The first existing candidate that action accepts wins. The path is returned as
                // combined, so a relative entry yields a relative result.
                if (File.Exists(fullPath) && action(fullPath))
                {
                    exePath = fullPath;

                    break;
                }
            }

            return exePath.IsPresent();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static bool IsInsideDirectory(string directory, string path)
            => !IsOutsideDirectory(directory, path);

        /// <summary>
        /// Determines whether a path belongs outside the directory.
        /// </summary>
        /// <param name="directory">The root directory.</param>
        /// <param name="path">The full path or path relative to directory that will be checked against the root directory.</param>
        /// <returns><c>true</c> if the path is outside root directory.</returns>
        public static bool IsOutsideDirectory(string directory, string path)
        {
            Guard.NotNullOrWhitespace(directory);
            Guard.NotNull(path);

            // An empty path stands for the directory itself and counts as inside.
            if (path == string.Empty) return false;

            path = MakeRelative(directory, path);

            // MakeRelative returns a rooted string only when the roots differ. A leading ".."
            // counts when it is the whole result (the parent) or a separator follows it, so an
            // entry named like "..foo" inside the directory stays inside.
            return Path.IsPathRooted(path) ||
                (path.StartsWith("..") &&
                 (path.Length == 2 ||
                  path[2] == FileSystem.DirectorySeparatorChar ||
                  path[2] == FileSystem.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Makes a path relative to another path.
        /// </summary>
        /// <param name="relativeTo">
        /// The source path the output should be relative to. 
        /// This path is always considered to be a directory.
        /// </param>
        /// <param name="path">The destination path.</param>
        /// <returns>The relative path or <paramref name="path"/> if the paths don't share the same root.</returns>
        public static string MakeRelative(string relativeTo, string path)
            => MakeRelative(relativeTo, path, DefaultComparison);


        /// <summary>
        /// Makes a path relative to another path.
        /// </summary>
        /// <param name="relativeTo">
        /// The source path the output should be relative to. 
        /// This path is always considered to be a directory.
        /// </param>
        /// <param name="path">The destination path.</param>
        /// <param name="comparisonType">The type of comparison to perform. This must be an ordinal option.</param>
        /// <returns>The relative path or <paramref name="path"/> if the paths don't share the same root.</returns>
        public static string MakeRelative(string relativeTo, string path, StringComparison comparisonType)
        {
            if (relativeTo == null)
                throw new ArgumentNullException(nameof(relativeTo));

            Guard.NotNullOrWhitespace(relativeTo);
            Guard.NotNullOrWhitespace(path);

            Debug.Assert(
                comparisonType == StringComparison.Ordinal ||
                comparisonType == StringComparison.OrdinalIgnoreCase);

            // Both inputs are resolved against the current directory first, so relative arguments
            // give results that depend on it, and the index arithmetic below can assume absolute
            // paths.
            relativeTo = Path.GetFullPath(relativeTo);
            path = Path.GetFullPath(path);

            // Paths on different roots, e.g. "C:\a" and "D:\b", have no relative form, so the
            // absolute destination is returned.
            if (!AreRootsEqual(relativeTo, path, comparisonType)) return path;

            // The common length is cut back to whole segments and uses FileSystem.IgnoreCase
            // rather than comparisonType, which only governs the root check above. Example:
            // "C:\a\b" and "C:\a\c\d" share "C:\a\", so commonLength is 5.
            int commonLength = GetCommonPathLength(relativeTo, path, FileSystem.IgnoreCase);

            if (commonLength == 0) return path;

            var length1 = relativeTo.Length;

            // A trailing separator is left out of the lengths so "C:\a\" and "C:\a" compare as the
            // same directory.
            if (EndsInDirectorySeparator(relativeTo)) --length1;

            var pathEndsInSeparator = EndsInDirectorySeparator(path);
            var length2 = path.Length;

            if (pathEndsInSeparator) --length2;

            // Identical directories, with or without trailing separators, yield ".".
            if (length1 == length2 && commonLength >= length1) return ".";

            var stringBuilder = new StringBuilder(MaxPath);

            stringBuilder.EnsureCapacity(Math.Max(relativeTo.Length, path.Length));

            // The source has segments beyond the common part: one ".." for the first and one more
            // for each further separator. With relativeTo "C:\a\b" and commonLength 5, only "b"
            // remains, giving a single "..".
            if (commonLength < length1)
            {
                stringBuilder.Append("..");

                for (int i = commonLength + 1; i < length1; ++i)
                {
                    if (IsDirectorySeparator(relativeTo[i]))
                    {
                        stringBuilder.Append(FileSystem.DirectorySeparatorChar);
                        stringBuilder.Append("..");
                    }
                }
            }
            else if (IsDirectorySeparator(path[commonLength]))
            {
                ++commonLength;
            }

            // This is the rest of path after the common part. A trailing separator on path is put
            // back so a directory destination stays marked. Finishing the first example, count is
            // 4 and the result is "..\c\d".
            var count = length2 - commonLength;

            if (pathEndsInSeparator) ++count;

            if (count > 0)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(FileSystem.DirectorySeparatorChar);
                }

                stringBuilder.Append(path.Substring(commonLength, count));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the shared prefix length cut back to the last separator, so a partly shared name
        /// never counts. "C:\ab" and "C:\ac" share four characters, but only three, "C:\", are
        /// returned.
        /// </summary>
        internal static int GetCommonPathLength(string first, string second, bool ignoreCase)
        {
            int commonLength = EqualStartingCharacterCount(first, second, ignoreCase);

            if (commonLength == 0) return commonLength;
            // An exact end on one string counts as a whole segment only if the other continues
            // with a separator. "C:\a" and "C:\a\b" give 4, while "C:\a" and "C:\ab" fall through
            // and give 3.
            if (commonLength == first.Length && (commonLength == second.Length || IsDirectorySeparator(second[commonLength]))) return commonLength;
            if (commonLength == second.Length && IsDirectorySeparator(first[commonLength])) return commonLength;

            while (commonLength > 0 && !IsDirectorySeparator(first[commonLength - 1])) --commonLength;

            return commonLength;
        }

        /// <summary>
        /// Counts equal leading characters, comparing after ToUpperInvariant when ignoreCase is
        /// set. Null or empty on either side gives 0.
        /// </summary>
        internal static unsafe int EqualStartingCharacterCount(string first, string second, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return 0;

            var count = 0;

            fixed (char* firstStart = first)
            {
                fixed (char* secondStart = second)
                {
                    var firstPtr = firstStart;
                    var secondPtr = secondStart;
                    var firstEnd = firstStart + first.Length;
                    var secondEnd = secondStart + second.Length;

                    while (firstPtr != firstEnd && secondPtr != secondEnd && (*firstPtr == *secondPtr || ignoreCase && char.ToUpperInvariant(*firstPtr) == char.ToUpperInvariant(*secondPtr)))
                    {
                        ++count;
                        ++firstPtr;
                        ++secondPtr;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Roots must match in length and in characters under comparisonType, so "C:\" and "c:\"
        /// are equal only for OrdinalIgnoreCase.
        /// </summary>
        internal static bool AreRootsEqual(string first, string second, StringComparison comparisonType)
        {
            int length1 = Path.GetPathRoot(first).Length;
            int length2 = Path.GetPathRoot(second).Length;

            return length1 == length2
                   && String.Compare(
                       first, 0, second, 0, length1, comparisonType) == 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static bool EndsInDirectorySeparator(string relativeTo) =>
            !string.IsNullOrEmpty(relativeTo) &&
            DirectorySeparatorChars.Contains(relativeTo[relativeTo.Length - 1]);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static bool IsDirectorySeparator(char v) =>
            DirectorySeparatorChars.Contains(v);

        /// <summary>
        /// Finds the common ancestor of two or more file paths.
        /// </summary>
        /// <param name="str">A <see cref="IEnumerable{T}"/> that contains the paths to be processed</param>
        /// <returns>A string containing the common ancestor, or null if there isn't any.</returns>
        public static string FindCommonAncestor(IEnumerable<string> str) =>
            FindCommonAncestor(str.ToArray());

        /// <summary>
        /// Finds the common ancestor of two or more file paths.
        /// </summary>
        /// <param name="lst">A <see cref="IEnumerable{T}"/> that contains the paths to be processed</param>
        /// <returns>A string containing the common ancestor, or null if there isn't any.</returns>
        public static string
            FindCommonAncestor(params string[] lst)
        {
            string currentString = null;
            StringBuilder sb = new StringBuilder(300);
            StringBuilder current = new StringBuilder(300);

            foreach (var item in lst)
            {
                if (currentString == null)
                {
                    currentString = item;
                }
                else
                {
                    current.Clear();

                    string itemPath;
                    string ancestorPath;

                    // Once either path is rooted, both are made absolute, and different roots mean
                    // there is no common ancestor.
                    if (Path.IsPathRooted(item) || Path.IsPathRooted(currentString))
                    {
                        itemPath = Path.GetFullPath(item);
                        ancestorPath = Path.GetFullPath(currentString);

                        if (Path.GetPathRoot(itemPath) != Path.GetPathRoot(ancestorPath))
                            return null;
                    }
                    else
                    {
                        itemPath = item;
                        ancestorPath = currentString;
                    }

                    var min = Math.Min(itemPath.Length, ancestorPath.Length);

                    // Comparison is ordinal, character by character. Only segments closed by a
                    // separator reach sb, so the ancestor ends with a separator and a partly
                    // shared name is dropped: "C:\a\bc" and "C:\a\bd" give "C:\a\".
                    for (int i = 0; i < min; i++)
                    {
                        if (itemPath[i] != ancestorPath[i])
                        {
                            break;
                        }

                        if (DirectorySeparatorChars.Contains(itemPath[i]))
                        {
                            // Either separator in the input is written back as the primary one.
                            sb.Append($"{current.ToString()}{FileSystem.DirectorySeparatorChar}");
                            current.Clear();
                        }
                        else
                        {
                            current.Append(itemPath[i]);
                        }
                    }

                    if (current.Length < currentString.Length)
                        currentString = sb.ToString();

                    sb.Clear();
                }
            }

            // No shared prefix, e.g. for two unrelated relative paths, falls back to the current
            // directory with a trailing separator.
            return currentString.Length > 0 ?
                currentString :
                EnsureTrailingSlash(FileSystem.CurrentDirectory.FullPath);
        }

        /// <summary>
        /// Determines whether a path needs to be normalized.
        /// A path needs to be normalized if it contains ".\", "..\" or ("\", not the first one), that is, "\\"</summary>
        /// <param name="path">The path to be checked.</param>
        /// <returns><c>true</c> if the path needs to be normalized, <c>false</c> otherwise.</returns>
        private static bool PathNeddsNormalization(string path)
        {
            Guard.NotNull(path);

            if (path.Length == 0) return false;

            // The double-separator search starts at index 1, so a leading "\\" prefix on its own
            // does not count.
            return path.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                   path.IndexOf(@".\", StringComparison.Ordinal) >= 0 ||
                   path.IndexOf(
                       new string(FileSystem.DirectorySeparatorChar, 2), 1,
                       StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Ensures that a path ends with a slash. A slash will be added at the end of the string if it actually
        /// doesn't have it.<see cref="Path.Combine(string,string)"/>
        /// </summary>
        /// <param name="path">The path to be processed.</param>
        /// <returns>The path that contains the trailing slash.</returns>
        public static string EnsureTrailingSlash(string path, 
                                                 bool allowAlternativeSeparatorChar = false)
        {
            Guard.NotNullOrWhitespace(path);

            // An alternate separator at the end is accepted only when
            // allowAlternativeSeparatorChar is set. Otherwise a primary one is appended after it,
            // e.g. "C:\a/" becomes "C:\a/\" on Windows.
            if (path[path.Length - 1] != FileSystem.DirectorySeparatorChar)
            { 
                if (allowAlternativeSeparatorChar &&
                    path[path.Length - 1] == FileSystem.AltDirectorySeparatorChar)
                    return path;

                path += Path.DirectorySeparatorChar;
            }

            return path;
        }

        /// <summary>
        /// Performs a search for an Executable file name on all paths that are currently
        /// on the environment's path.
        /// </summary>
        /// <param name="fileSystem">The <see cref="IFileSystem" /> containing the file.</param>
        /// <param name="fname">The name of the file to search for.</param>
        /// <param name="paths">
        /// The paths to search or null to default to the Path 
        /// environment variable.
        /// </param>
        /// <returns>
        /// All possible paths that <paramref name="fname"/> was found at with the given <paramref name="paths"/>.
        /// </returns>
        public static IEnumerable<string>
            FindExe(this IFileSystem fileSystem,
                    string fname,
                    IEnumerable<string> paths,
                    Func<string, bool> predicate = null)
        {
            // This is an iterator, so PATH is read and the file system is queried only when the
            // result is enumerated, and again on each enumeration.
            if (paths == null)
                paths = Paths;

            if (predicate == null)
                predicate = x => true;

            List<string> names =
                new List<string>();

            names.Add(fname);

            if (Environment.OSVersion.IsWin32())
            {
                foreach (var item in Win32ExeExtensions)
                {
                    names.Add(fname + item);
                }
            }

            // Results come directory by directory. Within a directory the bare name precedes the
            // ".exe" and ".cmd" forms, and every existing variant is yielded.
            foreach (var path in paths)
            {
                foreach (var name in names)
                {
                    var tpath = Path.Combine(path, name);

                    var fi = fileSystem.GetFile(tpath);

                    if ((fi?.Exists ?? false) && predicate(tpath))
                    {
                        yield return tpath;
                    }
                }
            }
        }


        public static IEnumerable<string>
            FindExe(string fname,
                    IEnumerable<string> paths = null,
                    Func<string, bool> predicate = null)
            => FindExe(FileSystem, fname, paths, predicate);

        /// <summary>
        /// Determines if a path is valid. A path is deemed to be valid if it doesn't contains
        /// invalid chars and doesn't exceeds the limit of 260 chars, which is the max size of a
        /// path in a traditional path in Explorer.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsValidPath(string path)
        {
            Guard.NotNull(path);

            if (path.IsEmpty()) return false;
            // 260 characters is accepted and 261 is not. An empty string is invalid.
            if (path.Length > MaxPath) return false;

            for (var i = 0; i < path.Length; i++)
                for (var i2 = 0; i2 < s_invalidPathChars.Length; i2++)
                    if (path[i] == s_invalidPathChars[i2]) return false;

            return true;
        }

        /// <summary>
        /// Determines if the given string is a valid file name or not.
        /// </summary>
        /// <param name="fileNme"></param>
        /// <returns></returns>
        public static bool IsValidFileName(string fileNme)
        {
            Guard.NotNull(fileNme);

            if (fileNme.IsEmpty()) return false;

            // The set of invalid file-name characters includes the directory separators, so any
            // string containing a path is rejected.
            return !Path.GetInvalidFileNameChars().Any(x =>
                fileNme.Contains(x));
        }

        /// <summary>
        /// Determines whether two paths are referring to the same file or folder on the local
        /// file system.
        /// </summary>
        /// <remarks>
        /// This method doesn't not support translating or interpreting a Windows path as a Unix
        /// path but it <b>does</b> support translating and interpreting the following path types:
        /// <list type="bullet">
        ///     <item>
        ///         <description>Unix paths into Windows paths and vice versa.</description>
        ///     </item>
        ///     <item>
        ///         <description>Local paths into 8.3 path format and vice versa.</description>
        ///     </item>
        /// </list>
        /// </remarks>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <returns></returns>
        public static bool IsSamePath(string file1,
                                      string file2) =>
            IsSamePath(file1, file2, CaseSensitiveComparison);

        /// <summary>
        /// Determines whether two paths are referring to the same file or folder on the local
        /// file system. This methods checks for equality considering case.
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <param name="caseSensitive">Whether case sensitivity should be considered or ignored when comparing paths.</param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"><paramref name="file1"/> doesn't reference a local directory or file.
        /// This menthod doesn't support not local files as they could have varying meanings depending on the
        /// remote server being processed and thus is not reliable to compare them byte to byte not considering the remote
        /// server.</exception>
        /// <exception cref="NotSupportedException"><paramref name="file2"/> doesn't reference a local directory or file.
        /// This menthod doesn't support not local files as they could have varying meanings depending on the
        /// remote server being processed and thus is not reliable to compare them byte to byte not considering the remote
        /// server.</exception>
        public static bool IsSamePath(string file1,
                                      string file2,
                                      bool caseSensitive)
        {
            // Two null or empty values count as the same path. One empty and one not never do.
            if (string.IsNullOrEmpty(file1))
            {
                return string.IsNullOrEmpty(file2);
            }
            else if (string.IsNullOrEmpty(file2)) return false;

            // Relative input is made absolute against the current directory, and the returned Uri
            // drives the file or non-file check below.
            file1 = EnsureLocalFullPath(file1, out Uri uri1);
            file2 = EnsureLocalFullPath(file2, out Uri uri2);

            if (uri1.IsFile && !uri2.IsFile || !uri1.IsFile && uri2.IsFile)
                // One is a file, the other one is not, impossible to reference the same file/folder
                return false;

            if (!uri1.IsFile)
            {
                throw new NotSupportedException("TODO: Implements uri based IsSamePath");
            }
            else
            {
                // Walks both strings backwards from their last non-separator character. A
                // difference found before any separator is passed means the final names differ,
                // e.g. "C:\a\x.txt" and "C:\a\y.txt", and the answer is false without further
                // work.
                FindLastMismatchingCharIndex(file1, file2,
                    caseSensitive, out var index1, out var index2,
                    out var passedAnyPathSeperator);

                // A mismatch after a separator, as in "C:\a\f.txt" and "C:\b\f.txt", only shows
                // the directories differ as text. The full comparison below decides.
                var bFoundMissmatch = index1 >= 0 && index2 >= 0;

                // If found mismatching char then there is definitely mismatch
                if (bFoundMissmatch && !passedAnyPathSeperator) return false;
                // Else, the paths could match or not, dependeng 
                // on what directions were been passed but we
                // might as well continue to validate
            }

            var stringComparisonType = caseSensitive ?
                StringComparison.Ordinal :
                StringComparison.OrdinalIgnoreCase;

            // Both strings are parsed again as absolute URIs. A string that cannot be parsed makes
            // the paths differ.
            if (!Uri.TryCreate(file1, UriKind.Absolute, out Uri sourceUri1) ||
                !Uri.TryCreate(file2, UriKind.Absolute, out Uri sourceUri2)) return false;;

            // if any is not a local file, there is no point in comparing paths, because
            // they could have varying meanings depending on the remote server being processed, and thus
            // is not reliable to compare them byte to byte not considering the remote server.
            if (!sourceUri1.IsFile || !sourceUri2.IsFile)
                return file1.Equals(file2, stringComparisonType);

            // IndexOfLastNonSlash just skips trailing slashes, in case the URI have one
            // Use precalculated values, avoiding repeat costs lookup these values inside the method call.
            var endIndex1 = IndexOfLastNonSlash(sourceUri1.LocalPath);
            var endIndex2 = IndexOfLastNonSlash(sourceUri2.LocalPath);

            // Trailing separators are ignored by comparing only up to the last non-separator
            // index, so "C:\a\" and "C:\a" are equal.
            return endIndex1 == endIndex2 &&
                string.Compare(sourceUri1.LocalPath, 0,
                               sourceUri2.LocalPath, 0, endIndex1 + 1,
                               stringComparisonType) == 0;
        }

        /// <summary>
        /// For an absolute non-file URI this returns null and uri1 is still set. For input that
        /// cannot be parsed, both the result and uri1 are null.
        /// </summary>
        private static string EnsureLocalFullPath(string file1, out Uri uri1)
        {
            if (!Uri.TryCreate(file1, UriKind.RelativeOrAbsolute, out uri1)) return null;

            if (!uri1.IsAbsoluteUri)
            {
                file1 = Path.GetFullPath(file1);
                uri1 = new Uri(file1);
            }

            if (!uri1.IsFile) return null;

            return uri1.LocalPath;
        }

        /// <summary>
        /// On return, index1 and index2 are both non-negative only if a mismatch was found;
        /// otherwise one of them ran past the start. passedAnyPathSeperator is set once a matched
        /// separator has been crossed.
        /// </summary>
        private static void FindLastMismatchingCharIndex(string file1,
                                                         string file2,
                                                         bool caseSensitive,
                                                         out int index1,
                                                         out int index2,
                                                         out bool passedAnyPathSeperator)
        {
            Guard.NotNullOrEmpty(file1);
            Guard.NotNullOrEmpty(file2);

            // Doesn't look the escape condition here because we just want to understand
            // when these paths mismatches and stop the search on that point.
            // This method doesn't understand if file1 or file2 points to the right file or
            // folder
            index1 = IndexOfLastNonSlash(file1);
            index2 = IndexOfLastNonSlash(file2);
            passedAnyPathSeperator = false;

            while (index1 >= 0 && index2 >= 0)
            {
                var char1 = file1[index1];
                var char2 = file2[index2];

                if (!ArePathCharactersMatchingEachOther(
                        char1, char2, caseSensitive))
                    // We arrived to the last char that match, then stop
                    break;

                if (!passedAnyPathSeperator && IsDirectorySeperator(char1))
                    // We see the first path seperator (present or not)
                    passedAnyPathSeperator = true;

                --index1;
                --index2;
            }
        }

        /// <summary>
        /// '\' and '/' count as the same character, so mixed-separator spellings of one path match.
        /// </summary>
        private static bool ArePathCharactersMatchingEachOther(char char1, 
                                                               char char2,
                                                               bool caseSensitive)
        {
            if (char1 == char2 ||
                (!caseSensitive && char.ToUpperInvariant(char1) == char.ToUpperInvariant(char2)))
                return true;
            else if (IsDirectorySeperator(char1))
                return IsDirectorySeperator(char2);

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        private static bool IsDirectorySeperator(char ch) =>
            DirectorySeparatorChars.Contains(ch);

        /// <summary>
        /// Returns -1 for a string made only of separators, but 0 for an empty string.
        /// </summary>
        private static int IndexOfLastNonSlash(string path)
        {
            Debug.Assert(path != null);

            if (path.Length == 0) return 0;

            var i = path.Length - 1;

            for (; i >= 0 &&
                   (path[i] == FileSystem.DirectorySeparatorChar ||
                    path[i] == FileSystem.AltDirectorySeparatorChar); i--) ;

            return i;
        }

        internal static bool TryMakeUri(string path, bool isDirectory, UriKind kind, out Uri uri)
        {
            // A directory needs a trailing separator because Uri treats the last segment of a path
            // without one as a file, which changes how relative URIs resolve against it.
            if (isDirectory && !string.IsNullOrEmpty(path) && !HasEndSeparator(path))
                path += Path.DirectorySeparatorChar;

            return Uri.TryCreate(path, kind, out uri);
        }

        /// <summary>
        /// Determines whether a path has a trailing separator (either Primary or Alternative).
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        ///   <c>true</c> if the specified path has end separator; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasEndSeparator(string path)
        {
            return !string.IsNullOrEmpty(path) &&
                DirectorySeparatorChars.Contains(path[path.Length - 1]);
        }

        /// <summary>
        /// Attempts to create a new symbolic link on the local file system.
        /// The link will point at the file specified in target.
        /// </summary>
        /// <remarks>
        /// The performed action needs <c>SeCreateSymbolicLink</c> privilege,
        /// therefore, your process should be running under elevated privileges
        /// otherwise this action will fail.
        /// </remarks>
        /// <exception cref="Exception">An exception was thrown when attempting to
        /// create the symbolic link.</exception>
        /// <param name="fileName"> The path to be created. </param>
        /// <param name="target"> The target of the link. </param>
        public static void MakeLink(string fileName, string target)
        {
            NativeMethods.MakeLink(fileName, target);
        }

        public static void MakeDirectoryLink(string fileName, string target) =>
            NativeMethods.MakeDirLink(fileName, target);

        public static string GetCaseSensitiveFilename(string path) =>
            Helper.GetCaseSensitiveFilename(path);

        /// <summary>
        /// Removes the leading dot from a given extension.
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        public static string
            RemoveLeadingDot(this string fname)
            => fname?.IsPresent() != true ?
                fname :
                fname[0] == '.' ? fname.Substring(1) :
                fname;

        /// <summary>
        /// Make sure an extension has a leading dot.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static string
            EnsureLeadingDot(this string fname)
        {
            fname = fname?.Trim();

            // Input is trimmed first. Null or blank comes back as the trimmed value, without a
            // dot.
            if (fname.IsMissing()) return fname;

            if (!fname.StartsWith("."))
                fname = "." + fname;

            return fname;
        }

        #region File I/O Extensions

        /// <summary>
        /// Ensure a <paramref name="path"/> exists, create a directory
        /// if it doesn't.
        /// </summary>
        /// <param name="path"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void EnsureDirectory(string path)
        {
            // We have a path and it doesn't exists
            if (path.IsPresent() && !Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Delete(string path,
                                  int retries = 10,
                                  int msInterval = 100)
        {
            // Intervals below 100 ms are refused. A negative retries is treated as zero, which
            // makes no delete attempt at all.
            if (msInterval < 100)
            {
                throw new InvalidOperationException();
            }

            if (retries < 0)
                retries = 0;

            // A missing file is not an error; nothing is done.
            if (File.Exists(path))
            {
                // On every attempt but the last, an IOException is swallowed and followed by a
                // pause. On the last attempt the filter fails and the exception propagates. Other
                // exceptions propagate at once. With the defaults there are at most ten attempts
                // and 900 ms of waiting.
                for (int i = 0; i < retries; ++i)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException) when (i < retries - 1)
                    {
                        System.Threading.Thread.Sleep(msInterval);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the last write time. This method discards
        /// milliseconds and superior time information.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static DateTime
            GetLastWriteTime(string filePath) =>
                NormalizeFileTime(File.GetLastWriteTime(filePath));

        /// <summary>
        /// Normalizes a file datetime, discarding millisecond and superior time elements.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime NormalizeFileTime(DateTime dateTime)
        {
            // Drops everything below a second, e.g. 10:15:30.750 becomes 10:15:30, so times that
            // differ only in fractions of a second compare equal. The result's Kind is Unspecified
            // whatever the input Kind was.
            return new DateTime(
                dateTime.Year,
                dateTime.Month,
                dateTime.Day,
                dateTime.Hour,
                dateTime.Minute,
                dateTime.Second);
        }

        /// <summary>
        /// Helper methods that performs path based tasks against
        /// <see cref="IFileSystem"/> instances.
        /// </summary>
        public class PathHelper
        {
            /// <summary>
            /// Supplies the roots, listings and case rules used by every lookup in this helper.
            /// </summary>
            private readonly IFileSystem fs;

            /// <summary>
            /// Initializes a new instance of PathUtils.PathHelper.
            /// </summary>
            public PathHelper() : this(Jalvara.IO.FileSystem.Instance)
            {
            }

            /// <summary>
            /// Initializes a new instance of PathUtils.PathHelper using the given
            /// <see cref="IFileSystem"/> instance.
            /// </summary>
            /// <param name="fileSystem"></param>
            public PathHelper(IFileSystem fileSystem)
            {
                fs = fileSystem;
            }

            /// <summary>
            /// True when the last name in path is file, compared case-insensitively by default.
            /// path must be strictly longer than file, so an equal-length string never matches.
            /// </summary>
            private static bool Matches(string path, string file,
                bool ignoreCase = true)
            {
                var idx = path.Length - file.Length;

                if (idx <= 0 || !IsDirectorySeparator(path[idx - 1])) return false;

                for (var i = 0; i < file.Length; i++)
                {
                    char l = path[idx + i];
                    char r = file[i];

                    if (ignoreCase)
                    {
                        l = char.ToUpperInvariant(l);
                        r = char.ToUpperInvariant(r);
                    }

                    if (l != r) return false;
                }

                return true;
            }

            /// <summary>
            /// Attemtps to retrieve the single file path case sensitive
            /// match. If no matches are found, returns false.
            /// </summary>
            /// <param name="str">The case insensitive file path.</param>
            /// <param name="realPath">
            /// The case sensitive file path.
            /// </param>
            /// <returns></returns>
            public bool TryGetRealPath(string str, out string realPath)
            {
                var matches = GetRealPaths(str);

                // More than one case variant cannot be reduced to one answer and throws. No match
                // gives false with realPath null.
                if (matches.Count() > 1)
                    throw new NotImplementedException("Multiple"
                        + " matches for file '" + str + "': "
                        + String.Join(", ", matches));

                realPath = matches.SingleOrDefault();

                return realPath != null;
            }

            /// <summary>
            /// Throws FileNotFoundException when no match exists.
            /// </summary>
            public string GetRealPath(string str)
            {
                if (!TryGetRealPath(str, out string realPath))
                    throw new FileNotFoundException();

                return realPath;
            }

            /// <summary>
            /// Retrieves only the 'file-name' part of the
            /// provided file path (<paramref name="str"/>)
            /// from the file system and returns
            /// all of its possible case-sensitive matches that
            /// exist in the actual file system. Multiple matches are possible
            /// due to the case-insensitive (or case-sensitive) nature
            /// of the file system being operated on.
            /// </summary>
            /// <param name="str">
            /// The file path to base the search off of. The file or folder
            /// in this path string doesn't necessarily have to exist
            /// at the moment this method is called.
            /// </param>
            /// <returns>
            /// An <see cref="IEnumerable{T}"/> that contain all the
            /// paths of the files matching the current path string.
            /// </returns>
            public IEnumerable<string>
                GetRealPaths(string str)
            {
                Guard.NotNullOrWhitespace(str);

                string root = fs.GetPathRoot(str);
                string fullPath = fs.GetFullPath(str);
                Debug.Assert(fullPath.StartsWith(root, fs.IgnoreCase, 
                    System.Globalization.CultureInfo.InvariantCulture));

                // These are the segments after the root. The last one is the file name and is
                // matched separately below. Example: "C:\Dir\file.TXT" gives "Dir" and "file.TXT".
                var segments = fullPath.Substring(root.Length)
                    .Split(fs.DirectorySeparatorChar, 
                           fs.AltDirectorySeparatorChar);
                List<string> currentMatches = new List<string>();
                // Starts at the root and widens to every directory whose name matches each segment
                // case-insensitively, so several candidates can survive on a case-sensitive file
                // system.
                List<string> nextMatches = new List<string>
                {
                    fs.GetPathRoot(str)
                };

                // Segments - 1 because the last segment is the file segment
                foreach (
                    var segment in
                    segments.TakeWhile((x, y) => y < segments.Length - 1))
                {

                    currentMatches = nextMatches;
                    nextMatches = new List<string>();

                    foreach (var currentMatch in currentMatches)
                    {
                        var matches = fs.GetDirectories(currentMatch)
                            .Where(x => Matches(x, segment)).ToArray();

                        nextMatches.AddRange(matches);
                    }

                    // No directory matches at this level, so nothing deeper can match and the
                    // result will be empty.
                    if (nextMatches.Count == 0)
                    {
                        break;
                    }
                }

                List<string> results = new List<string>();

                if (nextMatches.Count > 0)
                {
                    // Only files are collected, so a path that names a directory yields no result.
                    var fname = Path.GetFileName(str);
                    // We found a folder exactly matching the case structure provided
                    foreach (var item in nextMatches)
                    {
                        var files = fs.GetFiles(item)
                          .Where(x => Path.GetFileName(x)
                            .Equals(fname,
                             StringComparison.OrdinalIgnoreCase));

                        results.AddRange(files);
                    }
                }

                return results;
            }

            /// <summary>
            /// Returns <paramref name="path"/> if the file exists;
            /// otherwise, its real case-sensitive path.
            /// </summary>
            /// <param name="path">The file path to be resolved.</param>
            /// <returns>The case-sensitive file path.</returns>
            internal string GetCaseSensitiveFilename(string path)
            {
                Guard.NotNullOrWhitespace(path);

                // An existing path is returned as given, without case correction. Only a path that
                // isn't found is resolved, and that throws if nothing matches.
                if (fs.FileExists(path)) return path;

                return GetRealPath(path);
            }
        }

        public static class Unix
        {
            public static readonly char UnixDirectorySeparatorChar = '/';
            public static readonly string UnixDirectorySeparator = @"/";
            public static readonly char WindowsDirectorySeparatorChar = '\\';
            public static readonly string WindowsDirectorySeparator = @"\";
         
            private static readonly char[] s_unescapedCharsForUnix = new[] { '[', ',', '.', '_', '+', ':', '@', '%', '/', '-' };

            /// <summary>
            /// Joins with exactly one '/' at the seam, so "a/" + "/b" and "a" + "b" both give
            /// "a/b". Only one slash is dropped, and backslashes are not considered.
            /// </summary>
            public static string Combine(string path1, string path2)
            {
                if (path1.EndsWith(UnixDirectorySeparator) && path2.StartsWith(UnixDirectorySeparator))
                {
                    return path1 + path2.Substring(1);
                }
                else if ((path1.EndsWith(UnixDirectorySeparator) && !path2.StartsWith(UnixDirectorySeparator))
                         || (!path1.EndsWith(UnixDirectorySeparator) && path2.StartsWith(UnixDirectorySeparator)))
                {
                    return path1 + path2;
                }
                else
                {
                    return path1 + UnixDirectorySeparator + path2;
                }
            }

            public static string Combine(string path1, string path2, params string[] paths)
            {
                var resultPath = Combine(path1, path2);

                // A null paths array is treated as empty.
                foreach (var path in paths ?? Enumerable.Empty<string>())
                {
                    resultPath = Combine(resultPath, path);
                }

                return resultPath;
            }

            public static string ConvertUnixPathToWindowsPath(string remotePath)
            {
                // Trailing dots are removed after conversion, e.g. "dir/." becomes "dir\", but a
                // trailing ".." names the parent and is kept.
                var windowsPath = remotePath
                    .Replace(UnixDirectorySeparator, WindowsDirectorySeparator);
                return windowsPath == ".." || windowsPath.EndsWith(@"\..") ? windowsPath : windowsPath.TrimEnd('.');
            }

            public static string ConvertWindowsPathToUnixPath(string remotePath)
            {
                return remotePath.Replace(WindowsDirectorySeparator, UnixDirectorySeparator);
            }

            public static bool IsUnixLikePath(string localOrRemotePath)
            {
                var result = false;

                if (!String.IsNullOrEmpty(localOrRemotePath))
                {
                    // A leading '/', '~' or '$' counts as Unix-like, which covers home and
                    // variable expansion.
                    result = localOrRemotePath.StartsWith(UnixDirectorySeparator) ||
                                    localOrRemotePath.StartsWith("~") || localOrRemotePath.StartsWith("$");
                }

                return result;
            }

            public static bool IsAbsolutePath(string localOrRemotePath)
            {
                var result = false;

                if (localOrRemotePath.Length > 0)
                {
                    // The drive prefix is removed first, so "C:\x" and "C:/x" count as absolute
                    // while "C:x" does not. An empty string gives false.
                    localOrRemotePath = RemoveDriveFromPath(localOrRemotePath);
                    result = localOrRemotePath.StartsWith(UnixDirectorySeparator)
                             || localOrRemotePath.StartsWith(WindowsDirectorySeparator);
                }

                return result;
            }

            public static bool IsAbsoluteWindowsPath(string localOrRemotePath)
            {
                var result = false;

                if (localOrRemotePath.Length > 0)
                {
                    localOrRemotePath = RemoveDriveFromPath(localOrRemotePath);
                    result = localOrRemotePath.StartsWith(WindowsDirectorySeparator);
                }

                return result;
            }

            public static bool IsRemotePathRelative(string remotePath)
            {
                return !remotePath.StartsWith(UnixDirectorySeparator);
            }

            internal static bool ArePathsEquals(string path1, string path2)
            {
                var decomposed1 = GetPathElements(path1);
                var decomposed2 = GetPathElements(path2);

                return decomposed1.SequenceEqual(decomposed2);
            }

            public static bool IsSubdirectory(string path, string subPath)
            {
                var result = false;

                var decomposedBasePath = GetPathElements(path);
                var decomposedSubPath = GetPathElements(subPath);

                // Elements are compared ordinally, and equal paths count as a subdirectory. An
                // empty base has no elements and never matches.
                if (decomposedBasePath.Count <= decomposedSubPath.Count)
                {
                    for (var i = 0; i < decomposedBasePath.Count; i++)
                    {
                        result = decomposedBasePath[i] == decomposedSubPath[i];

                        if (!result)
                        {
                            break;
                        }
                    }
                }

                return result;
            }

            public static bool IsSubdirectory(IEnumerable<string> paths, string subPath)
            {
                foreach (var basePath in paths)
                {
                    if (IsSubdirectory(basePath, subPath))
                    {
                        return true;
                    }
                }

                return false;
            }

            public static string TrimStartAnySlashes(string path)
            {
                return path.TrimStart(UnixDirectorySeparatorChar, WindowsDirectorySeparatorChar);
            }

            public static string AppendTrailingBackslash(string path)
            {
                if (!string.IsNullOrEmpty(path) && !path.EndsWith(WindowsDirectorySeparator))
                {
                    path += WindowsDirectorySeparator;
                }

                return path;
            }

            public static string AppendTrailingForwardSlash(string path)
            {
                if (!string.IsNullOrEmpty(path) && !path.EndsWith(UnixDirectorySeparator))
                {
                    path += UnixDirectorySeparator;
                }

                return path;
            }

            public static string RemoveTrailingSlash(string path)
            {
                // Only one trailing separator is removed.
                if (path.EndsWith(WindowsDirectorySeparator))
                {
                    path = path.Substring(0, path.Length - 1);
                }
                else if (path.EndsWith(UnixDirectorySeparator))
                {
                    path = path.Substring(0, path.Length - 1);
                }

                return path;
            }

            public static string RemoveLeadingSlash(string path)
            {
                if (path.StartsWith(WindowsDirectorySeparator))
                {
                    path = path.Substring(1);
                }
                else if (path.StartsWith(UnixDirectorySeparator))
                {
                    path = path.Substring(1);
                }

                return path;
            }

            public static string MakeUnixPath(string pathUnixDir, string relativeWindowsPath)
            {
                return Combine(pathUnixDir, ConvertWindowsPathToUnixPath(relativeWindowsPath));
            }

            public static string RemoveDriveFromPath(string localOrRemotePath)
            {
                // Any character followed by ':' at index 1 is taken as a drive: "C:\x" becomes
                // "\x".
                if (localOrRemotePath.Length > 1 && localOrRemotePath[1] == ':')
                {
                    localOrRemotePath = localOrRemotePath.Substring(2);
                }

                return localOrRemotePath;
            }

            public static string RemoveParentPath(string path, string parentPath)
            {
                path = ConvertWindowsPathToUnixPath(path);
                parentPath = ConvertWindowsPathToUnixPath(parentPath);

                path = RemoveLeadingSlash(path);
                parentPath = RemoveLeadingSlash(parentPath);

                // The prefix test is on raw text after each side loses one leading slash and must
                // end at a separator, e.g. "/src/app/x" with parent "src" gives "app/x".
                if (path.StartsWith(parentPath) && (path.Length == parentPath.Length
                    || parentPath.EndsWith(UnixDirectorySeparator) || path[parentPath.Length] == UnixDirectorySeparatorChar))
                {
                    path = path.Remove(0, parentPath.Length);
                }

                return RemoveLeadingSlash(path);
            }

            public static string EnsureLeadingForwardSlash(string path)
            {
                if (!path.StartsWith(UnixDirectorySeparator))
                {
                    path = UnixDirectorySeparator + path;
                }

                return path;
            }

            public static bool EqualsToAnyElement(string path, string name)
            {
                return GetPathElements(path)
                    .Any(element => element == name);
            }

            public static bool GlobMatchesAnyElement(string path, string globExpression)
            {
                return GetPathElements(path)
                    .Any(element => stringMatchesPattern(element, globExpression));
            }

            public static bool IsPathExcluded(string sourceBasePath, string itemPath, string[] exclusionList)
            {
                var result = false;

                if (exclusionList != null)
                {
                    itemPath = RemoveParentPath(itemPath, sourceBasePath);

                    // The exclusion loses its leading slash so "/bin" matches an element "bin".
                    // Checks run in order: exact element, glob on any element, glob on the whole
                    // relative path, then whether the item lies under the exclusion.
                    foreach (var exclusionPath in exclusionList)
                    {
                        var exclusionPathWithNoLeadingSlash = RemoveLeadingSlash(exclusionPath);

                        if (EqualsToAnyElement(itemPath, exclusionPathWithNoLeadingSlash)
                             || GlobMatchesAnyElement(itemPath, exclusionPathWithNoLeadingSlash)
                             || stringMatchesPattern(itemPath, exclusionPathWithNoLeadingSlash)
                             || IsSubdirectory(exclusionPathWithNoLeadingSlash, itemPath))
                        {
                            result = true;
                            break;
                        }
                    }
                }

                return result;
            }

            public static string GetPathExact(string path)
            {
                // A path that doesn't exist is returned unchanged.
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    return path;
                }

                var dirInfo = new DirectoryInfo(path);

                if (dirInfo.Parent != null)
                {
                    // GetFileSystemInfos with the name returns the entry as stored, which gives
                    // its real case. Each parent is resolved the same way, recursively.
                    var entries = dirInfo.Parent.GetFileSystemInfos(dirInfo.Name);

                    if (entries.Length > 0)
                    {
                        return Path.Combine(GetPathExact(dirInfo.Parent.FullName), entries[0].Name);
                    }

                    return GetPathExact(dirInfo.Parent.FullName);
                }

                // At the root only the letter case is normalized, e.g. "c:\" becomes "C:\".
                return dirInfo.FullName.ToUpper();
            }

            private static bool stringMatchesPattern(string str, string pattern)
            {
                // Turn "off" all regular expression related syntax in
                // the pattern string.
                var newPattern = System.Text.RegularExpressions.Regex.Escape(pattern);

                // Replace the sample wildcard charater by its regular
                // expression equivalent.
                newPattern = newPattern.Replace("\\*", ".*");
                // Regex.Escape turns '*' and '?' into "\*" and "\?", which are then mapped to ".*"
                // and ".". The pattern is anchored and case-insensitive, so "*.log" becomes
                // "^.*\.log$" and matches "App.LOG".
                newPattern = newPattern.Replace("\\?", ".");

                var options = System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.Singleline;

                return new System.Text.RegularExpressions.Regex("^" + newPattern + "$", options).IsMatch(str);
            }

            public static IReadOnlyList<string> GetPathElements(string path)
            {
                var unixPath = ConvertWindowsPathToUnixPath(path);
                // Backslashes become '/', and empty pieces are dropped, so "a//b" gives "a", "b".
                // An absolute path gets "/" as its first element: "C:\a" gives "/", "C:", "a".
                var elements = unixPath.Split(
                    new char[] { UnixDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries);

                var list = new List<string>();

                if (IsAbsolutePath(path))
                {
                    list.Add("/"); // The root
                }

                list.AddRange(elements);

                return list;
            }

            public static string GetDirectoryName(string path)
            {
                var result = Path.GetDirectoryName(path);

                // A Windows absolute path keeps the backslashes Path.GetDirectoryName returns.
                // Anything else is converted to '/'.
                if (IsAbsoluteWindowsPath(path))
                {
                    return result;
                }

                Assumes.NotNull(result);

                return ConvertWindowsPathToUnixPath(result);
            }

            public static string EscapeFilenameForUnixShell(string input)
            {
                // '$' and '~' stay unescaped so the shell still expands variables and the home
                // directory in file names.
                return EscapeStringForUnixShell(input, '$', '~');
            }

            public static string EscapeStringForUnixShell(string input)
            {
                return escapeStringForUnix(input, s_unescapedCharsForUnix);
            }

            public static string EscapeStringForUnixShell(string input, params char[] additionalUnescapedChars)
            {
                var unescapedCharacters = new List<char>(s_unescapedCharsForUnix);

                if (additionalUnescapedChars != null)
                {
                    unescapedCharacters.AddRange(additionalUnescapedChars);
                }

                return escapeStringForUnix(input, unescapedCharacters.ToArray());
            }

            private static string escapeStringForUnix(string input, char[] unescaped)
            {
                if (string.IsNullOrEmpty(input))
                {
                    return input;
                }

                var sb = new StringBuilder("");

                for (var i = 0; i < input.Length; i++)
                {
                    var ch = input[i];

                    // Letters, digits, the given characters and anything above ASCII pass through.
                    // Everything else gets a backslash: "my file(1).txt" becomes "my\
                    // file\(1\).txt".
                    if (char.IsLetterOrDigit(ch) || unescaped.Contains(ch) || ch > 127)
                    {
                        sb.Append(ch);
                    }
                    else
                    {
                        sb.Append(@"\" + ch);
                    }
                }

                return sb.ToString();
            }

            public static string GetUnixDirectoryName(string path)
            {
                path = ConvertWindowsPathToUnixPath(path);

                // Path.GetDirectoryName may return backslashes on Windows, hence the second
                // conversion. A root gives null and a bare name gives ""; both end as "" with no
                // trailing slash. Example: "/home/u/f.txt" gives "/home/u/".
                var result = Path.GetDirectoryName(path) ?? "";

                result = ConvertWindowsPathToUnixPath(result);
                return AppendTrailingForwardSlash(result);
            }

            public static string[] TranslateWindowsPathToWSLPath(string[] localWindowsPaths)
            {
                return localWindowsPaths
                    .Select(TranslateWindowsPathToWSLPath)
                    .ToArray();
            }

            public static string[] TranslateMixedPathToWSLPath(string[] paths)
            {
                return Array.ConvertAll(paths, TranslateMixedPathToWSLPath);
            }

            public static string TranslateMixedPathToWSLPath(string path)
            {
                try
                {
                    var fullPath = Path.GetFullPath(path);

                    // Converted only when the path, or its parent directory, exists locally.
                    // Anything else comes back unchanged, including input that makes
                    // Path.GetFullPath throw.
                    if (Directory.Exists(fullPath) ||
                        File.Exists(fullPath) ||
                        Directory.Exists(Path.GetDirectoryName(fullPath)))
                    {
                        return TranslateWindowsPathToWSLPath(path);
                    }

                    return path;
                }
                catch (Exception ex)
                {
                    return path;
                }
            }

            public static string TranslateWindowsPathToWSLPath(string localWindowsPath)
            {
                // Already a posix file name. Windows would not be able to resolve that
                if (localWindowsPath.StartsWith("/mnt/"))
                {
                    return localWindowsPath;
                }

                // An existing path gets its stored letter case back before conversion.
                localWindowsPath = NormalizePathSlow(localWindowsPath);

                var workingPath = Path.GetPathRoot(localWindowsPath);
                Assumes.NotNull(workingPath);

                var unixPath = "/mnt/";
                // The drive root loses ':' and separators and is lower-cased: "C:\Users\x" becomes
                // "/mnt/c/Users/x".
                unixPath += workingPath.Trim(':', UnixDirectorySeparatorChar, WindowsDirectorySeparatorChar).ToLowerInvariant();
                return unixPath + UnixDirectorySeparator +
                       localWindowsPath.Substring(workingPath.Length).Replace(@"\", "/");
            }

            public static string NormalizePath(string path)
            {
                var elements = GetPathElements(path);
                var result = new List<string>(elements.Count);
                var absolutePath = IsAbsolutePath(path);

                var items = 0;

                for (var i = 0; i < elements.Count; i++)
                {
                    if (String.Equals(elements[i], "..", StringComparison.Ordinal))
                    {
                        // ".." cannot climb above the root: "/a/../.." gives "/".
                        if (absolutePath)
                        {
                            // Cant get out from /
                            if (result.Count > 1)
                                result.RemoveAt(result.Count - 1);

                            continue;
                        }

                        // In a relative path, a ".." with nothing to cancel, or following a kept
                        // "..", is kept. "a/../../b" gives "../b" and "../a/.." gives "..".
                        if ((result.Count == 0) || (result[result.Count - 1] == ".."))
                        {
                            // We're processing a relative dir and there are no dirs to go up
                            // or we're going up the second directory.
                            items = 1;
                        }
                        else
                        {
                            // Go up a dir.
                            result.RemoveAt(result.Count - 1);

                            continue;
                        }
                    }
                    else if (String.Equals(elements[i], ".", StringComparison.Ordinal))
                    {
                        // Skip.
                        continue;
                    }

                    result.Add(elements[i]);
                }

                if (absolutePath)
                {
                    // Index 0 is always the root marker, because ".." removes an element only
                    // while more than one remain.
                    Debug.Assert(String.Equals(result[0], "/", StringComparison.Ordinal));

                    // Skip the first element, the root
                    result.RemoveAt(0);
                }

                var resultPath = String.Join(UnixDirectorySeparator, result);

                // A drive survives as an element: "C:\a\..\b" gives "/C:/b".
                return absolutePath ? "/" + resultPath : resultPath;
            }

            public static string NormalizePathSlow(string path)
            {
                return GetPathExact(path);
            }

            public static string[] TranslateWSLToWindows(string[] wslPaths)
            {
                return wslPaths.Select(TranslateWSLPathToWindowsPath).ToArray();
            }

            public static string TranslateWSLPathToWindowsPath(string wslPath)
            {
                if (!wslPath.StartsWith("/mnt/", StringComparison.Ordinal) || wslPath.Length < 6)
                {
                    // Outside "/mnt/", relative paths get backslashes and absolute Unix paths come
                    // back unchanged.
                    if (!IsAbsolutePath(wslPath))
                    {
                        return ConvertUnixPathToWindowsPath(wslPath);
                    }

                    return wslPath;
                }

                // Character 5 is the drive letter after "/mnt/", so "/mnt/c" gives "C:\". From
                // index 7 the rest is converted, and shell-escaped spaces are unescaped:
                // "/mnt/c/My\ Docs" becomes "C:\My Docs".
                var windowsPath = wslPath.Substring(5, 1).ToUpperInvariant();
                windowsPath += @":\";

                if (wslPath.Length < 8)
                {
                    return windowsPath;
                }

                windowsPath += ConvertUnixPathToWindowsPath(wslPath.Substring(7));
                return windowsPath.Replace(@"\ ", " ");
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [DebuggerStepThrough]
            public static bool IsSamePath([NotNullWhen(true)] string path1,
                                          [NotNullWhen(true)] string path2)
            {
                // A missing value on either side gives false, even when both are missing.
                if (path1.IsMissing() || path2.IsMissing()) return false;

                path1 = NormalizePath(path1);
                path2 = NormalizePath(path2);

                // Comparison is ordinal after normalization, so "a/./b" and "a\b" match but "A/b"
                // and "a/b" do not.
                return String.Equals(path1, path2, StringComparison.Ordinal);
            }
        }
    }
}
