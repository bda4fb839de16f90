namespace Jalvara.Unix.DebugLibrary.Utils;

/// <summary>
/// The 2-byte version field of unit and line program headers.
/// </summary>
internal enum DwarfVersion : ushort
{
    Version2 = 2,
    Version3 = 3,
    Version4 = 4,
    Version5 = 5,
    v2 = Version2,
    v3 = Version3,
    v4 = Version4,
    v5 = Version5,
}
