namespace Jalvara.Unix.DebugLibrary.DebugInfos;

/// <summary>
/// The .debug_info section, split into units.
/// </summary>
internal interface IDebugInfoTable
{
}
