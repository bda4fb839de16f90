namespace Jalvara.Unix.DebugLibrary.Utils;

/// <summary>
/// Size in bytes of a target address, as the unit header's address_size ubyte gives it.
/// </summary>
internal enum DwarfAddressSize : byte
{
    None = 0,
    Bit8 = 1,
    Bit16 = 2,
    Bit32 = 4,
    Bit64 = 8,
}
