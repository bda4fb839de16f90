namespace Jalvara.Unix.DebugLibrary.DebugInfos;

/// <summary>
/// What a unit reads outside its own bytes: the file and the .debug_str strings.
/// </summary>
internal interface IDebugInfoLoader
{
    IElfFile File { get; }
    string GetString(ulong offset);
}
