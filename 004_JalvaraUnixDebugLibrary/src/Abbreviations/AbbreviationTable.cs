using Microsoft.Extensions.Logging;
using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Units;
using Jalvara.Unix.DebugLibrary.Utils;

namespace Jalvara.Unix.DebugLibrary.Abbreviations;

/// <summary>
/// The abbreviation declarations of one unit, parsed from .debug_abbrev at the unit's offset.
/// </summary>
internal sealed class AbbreviationTable
{
    private readonly Dictionary<ulong, AbbreviationItem> items = new();

    public AbbreviationTable(CompilationUnitData unit, IDebugInfoLoader loader, ulong abbrevOffset, ILoggerFactory? loggerFactory)
    {
        loggerFactory = AppLog.Safe(loggerFactory);
        var log = loggerFactory.CreateLogger<AbbreviationTable>();
        var itemLog = loggerFactory.CreateLogger<AbbreviationItem>();
        var reader = new MemoryReader(loader.File.GetSectionContent(".debug_abbrev").Slice(checked((int)abbrevOffset)), unit.IntSize);

        // Each declaration: code, tag, children flag, then (attribute, form) pairs up to (0, 0).
        // A code of 0 ends the table.
        for (var code = reader.ReadULEB128(); code != 0; code = reader.ReadULEB128())
        {
            DW_TAG tag = default;
            reader.ReadULEB128(ref tag);
            var hasChildren = reader.ReadByte() == Constants.DW_CHILDREN_yes;

            List<AbbrevAttribute> attributes = new();
            while (true)
            {
                DwarfAttributeKind kind = default;
                DwarfAttributeForm form = default;
                reader.ReadULEB128(ref kind);
                reader.ReadULEB128(ref form);
                if (kind == 0 && form == 0)
                    break;

                // Only implicit constants carry a value in the declaration itself.
                ulong? value = form == DwarfAttributeForm.ImplicitConst ? (ulong)reader.ReadLEB128() : null;
                attributes.Add(new AbbrevAttribute(kind, form, value));
            }

            log.CreatingAbbrev(code, tag, hasChildren);
            items.Add(code, new AbbreviationItem(code, tag, hasChildren, attributes, unit, itemLog));
        }
    }

    public AbbreviationItem GetByCode(ulong code) =>
        items.TryGetValue(code, out var item)
            ? item
            : throw new InvalidDataException($"Unknown abbreviation code {code}");
}
