using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.FileProviders;

namespace Jalvara.IO;

/// <summary>
/// Async entry point; unlike IFileSystem, it exposes only the current directory and enumeration.
/// </summary>
public interface IAsyncFileSystem
{
    /// <summary>
    /// Task is fully qualified because only System.Threading, not System.Threading.Tasks, is
    /// imported.
    /// </summary>
    System.Threading.Tasks.Task<IAsyncDirectory> GetCurrentDirectoryAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Entries stream as an IAsyncEnumerable, so cancellation can stop enumeration midway.
    /// </summary>
    IAsyncEnumerable<IFileSystemEntry> AsyncEnumerateEntries(string path, CancellationToken cancellationToken);
}

/// <summary>
///     A file system abstraction.
/// </summary>
public interface IFileSystem
{
    /// <summary>
    ///     Gets a value indicating whether [ignore case].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [ignore case]; otherwise, <c>false</c>.
    /// </value>
    bool IgnoreCase { get; }

    /// <summary>
    ///     Gets the directory separator character.
    /// </summary>
    /// <value>
    ///     The directory separator character.
    /// </value>
    char DirectorySeparatorChar { get; }

    /// <summary>
    ///     Gets the alternative directory separator character.
    /// </summary>
    char AltDirectorySeparatorChar { get; }

    /// <summary>
    ///     Gets the current directory.
    /// </summary>
    IDirectory CurrentDirectory { get; }

    /// <summary>
    /// Gets the root.
    /// </summary>
    /// <value>
    /// The root.
    /// </value>
    IDirectory Root { get; }

    /// <summary>
    ///     Gets the root path for the specified <paramref name="str" />
    /// </summary>
    /// <param name="str">The path.</param>
    string GetPathRoot(string str);

    /// <summary>
    /// Determains whether the specified path is rooted.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    ///   <c>true</c> if the path is rooted; otherwise, <c>false</c>.
    /// </returns>
    bool IsPathRooted(string path);

    /// <summary>
    /// Enumerates files in the specified path enumeration.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// The collection of files
    /// </returns>
    IEnumerable<string> GetFiles(string path);
    /// <summary>
    /// Gets the file info at the specified route.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>
    /// A <see cref="IFileInfo"/>
    /// </returns>
    IFileInfo GetFile(string path);
    /// <summary>
    /// Determains whether the specified file exists.
    /// </summary>
    /// <param name="str">The string.</param>
    /// <returns>
    ///   <c>true</c> if the file exists, otherwise; false.
    /// </returns>
    bool FileExists(string str);
    /// <summary>
    /// Returns a string describing the full path leading to the specified path segment.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The full path</returns>
    string GetFullPath(string path);
    /// <summary>
    /// Enumerates directories in the specified path directive.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The enumeration of directories</returns>
    IEnumerable<string> GetDirectories(string path);
}
/// <summary>
///     A file system object, in respects to <see cref="IDirectory" /> and
///     <see cref="IFile" />
/// </summary>
public interface IFileSystemEntry
{
    /// <summary>
    ///     Gets the file system.
    /// </summary>
    /// <value>
    ///     The file system.
    /// </value>
    IFileSystem FileSystem { get; }

    /// <summary>
    ///     Gets the name.
    /// </summary>
    /// <value>
    ///     The name.
    /// </value>
    string Name { get; }

    /// <summary>
    ///     Gets the path.
    /// </summary>
    /// <value>
    ///     The path.
    /// </value>
    string FullPath { get; }
}

/// <summary>
/// Enumeration returns plain strings; GetDirectory and GetFile turn a name into an entry object.
/// </summary>
public interface IDirectory : IFileSystemEntry
{
    IEnumerable<string> EnumerateDirectories();
    /// <summary>
    /// ignoreCase chooses case-insensitive matching of subPath for this call.
    /// </summary>
    IEnumerable<string> EnumerateDirectories(string subPath, bool ignoreCase);
    IDirectory GetDirectory(string item);
    /// <summary>
    /// ignoreCase chooses case-insensitive matching of path for this call.
    /// </summary>
    IFile GetFile(string path, bool ignoreCase);
}

/// <summary>
/// File entry; reading is synchronous through OpenRead, while IAsyncFile offers an async stream.
/// </summary>
public interface IFile : IFileSystemEntry
{
    /// <summary>
    /// Fully qualified because this file does not import System.IO.
    /// </summary>
    System.IO.Stream OpenRead();
}
