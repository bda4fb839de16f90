namespace Jalvara.Unix.DebugLibrary {
    /// <summary>
    /// A section of NUL-terminated strings, read by offset.
    /// </summary>
    internal interface IStringTable {
        string GetAt(ulong offset);
    }
}
