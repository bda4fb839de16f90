/*
 * A unit gives its pointer and offset sizes, which set the length of each fixed form in its
 * abbreviations, and its loader for section and string reads.
 */
#nullable enable

using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Utils;
using System.Diagnostics.CodeAnalysis;

namespace Jalvara.Unix.DebugLibrary.DebugInfos;

/// <summary>
/// One unit of .debug_info.
/// </summary>
internal interface IDwarfUnit
{
    DwarfAddressSize PointerSize { get; }
    DwarfIntSize IntSize { get; }
    IDebugInfoLoader Loader { get; }
    bool TryGetEntry(string name, [NotNullWhen(true)] out DebugInformationEntry? entry);
    bool IsAbbrevOffset(ulong offset);
}
