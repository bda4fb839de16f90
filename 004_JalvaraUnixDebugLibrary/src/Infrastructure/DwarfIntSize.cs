namespace Jalvara.Unix.DebugLibrary.Infrastructure;

/// <summary>
/// 32- or 64-bit DWARF format, picked by the unit length prefix; the value is the byte size of
/// offsets and lengths in that format.
/// </summary>
internal enum DwarfIntSize
{
    Bit32 = 4,
    Bit64 = 8,
}
