using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Jalvara.VisualStudio {
    /// <summary>
    /// Writes to an output window pane; the format and args follow composite formatting.
    /// </summary>
    public interface IOutputWindow {
        /// <summary>
        /// Writes the string and new line to the output window pane.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        void WriteLine(string format, params object[] args);

        /// <summary>
        /// Writes the string and new line to the output window pane asynchronously.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        Task WriteLineAsync(CancellationToken cancellationToken, string format, params object[] args);
    }
}
