/*
 * Names the one-byte unit type codes read from DWARF 5 unit headers.
 */
namespace Jalvara.Unix.DebugLibrary.Utils;

public enum DwarfUnitKind : byte {
    Compile = 0x01,
    Type = 0x02,
    Partial = 0x03,
    Skeleton = 0x04,
    SplitCompile = 0x05,
    SplitType = 0x06
}
