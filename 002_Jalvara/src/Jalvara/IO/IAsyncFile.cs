/*
 * Declares a file entry whose content stream is opened asynchronously and can be cancelled.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvara.IO;

public interface IAsyncFile : IFileSystemEntry
{
    Task<Stream> GetStreamAsync(CancellationToken cancellationToken);
}
