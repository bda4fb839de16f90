namespace Jalvara.Unix.DebugLibrary.Utils;

/// <summary>
/// Attribute names (DWARF 5, 7.5.4, DW_AT_*).
/// </summary>
internal enum DwarfAttributeKind : ushort
{
    Name = 0x03,
    Language = 0x13,
    CompDir = 0x1b,
    ContainingType = 0x1d,
    DeclColumn = 0x39,
    DeclFile = 0x3a,
    DeclLine = 0x3b,
    Specification = 0x47,
    ObjectPointer = 0x64,
    LinkageName = 0x6e,
    /// <summary>
    /// DW_AT_MIPS_linkage_name, emitted by GCC for DWARF 2.
    /// </summary>
    MIPSLinkageName = 0x2007,
}
