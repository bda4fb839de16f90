/*
 * DW_LANG codes as a public enum. A code with no named member still casts to it.
 */
namespace Jalvara.Unix.DebugLibrary.Utils;

/// <summary>
/// Source languages (DWARF 5, 7.12, DW_LANG_*).
/// </summary>
public enum DwarfLanguageKind : ushort
{
    C89 = 0x01,
    C = 0x02,
    CPlusPlus = 0x04,
    C99 = 0x0c,
    ObjC = 0x10,
    ObjCPlusPlus = 0x11,
    CPlusPlus03 = 0x19,
    CPlusPlus11 = 0x1a,
    Rust = 0x1c,
    C11 = 0x1d,
    CPlusPlus14 = 0x21,
}
