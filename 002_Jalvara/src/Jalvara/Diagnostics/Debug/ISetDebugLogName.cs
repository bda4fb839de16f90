using System.ComponentModel;

namespace Jalvara.Diagnostics.Debug;

/// <summary>
/// Represents a logger, which may change log file name
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface ISetDebugLogName
{
    /// <summary>
    /// Assigns the log name.
    /// </summary>
    /// <param name="name">The name to set as to be named.</param>
    void SetLogName(string name);
}
