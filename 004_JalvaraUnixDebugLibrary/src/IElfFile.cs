using System;

using Jalvara.Unix.DebugLibrary.DebugInfos;

namespace Jalvara.Unix.DebugLibrary {
    /// <summary>
    /// The sections of an ELF file the debug information readers need.
    /// </summary>
    internal interface IElfFile {
        IDebugInfoTable DebugInfos { get; }
        /// <summary>
        /// The .debug_str section.
        /// </summary>
        IStringTable Strings { get; }
        ReadOnlyMemory<byte> GetSectionContent(string sectionName);
    }
}
