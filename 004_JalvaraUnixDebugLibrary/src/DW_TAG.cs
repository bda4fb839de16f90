namespace Jalvara.Unix.DebugLibrary {
    /// <summary>
    /// Debugging information entry tags (DWARF 5, 7.5.3), named after their DW_TAG_ suffix.
    /// </summary>
    internal enum DW_TAG : ushort {
        class_type = 0x02,
        compile_unit = 0x11,
        structure_type = 0x13,
        union_type = 0x17,
        subprogram = 0x2e,
        @namespace = 0x39,
        partial_unit = 0x3c,
        type_unit = 0x41,
        skeleton_unit = 0x4a,
    }
}
