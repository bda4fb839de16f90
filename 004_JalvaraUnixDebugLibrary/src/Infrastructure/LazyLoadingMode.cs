namespace Jalvara.Unix.DebugLibrary.Infrastructure;

/// <summary>
/// What a lazy parser does when ReadEntry gives no entry.
/// </summary>
internal enum LazyLoadingMode
{
    /// <summary>
    /// The walk ends.
    /// </summary>
    StopWhenDone = 0,
    /// <summary>
    /// The empty entry is skipped while data remains, as the null entries closing DIE children lists are.
    /// </summary>
    ReadAllBuffer,
}
