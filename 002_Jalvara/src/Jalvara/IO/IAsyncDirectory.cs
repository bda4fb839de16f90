/*
 * Declares a directory entry whose files and subdirectories are listed asynchronously, either
 * gathered into arrays or streamed one item at a time.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvara.IO;

public interface IAsyncDirectory : IFileSystemEntry
{
    Task<IAsyncFile[]> EnumerateFilesAsync(CancellationToken cancellationToken);
    Task<IAsyncDirectory[]> EnumerateDirectoriesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the two methods below, yields files and directories together as general entries.
    /// </summary>
    IAsyncEnumerable<IFileSystemEntry> AsyncEnumerateEntries(CancellationToken cancellationToken);
    IAsyncEnumerable<IAsyncDirectory> AsyncEnumerateDirectories(CancellationToken cancellationToken);
    IAsyncEnumerable<IAsyncFile> AsyncEnumerateFiles(CancellationToken cancellationToken);
}
