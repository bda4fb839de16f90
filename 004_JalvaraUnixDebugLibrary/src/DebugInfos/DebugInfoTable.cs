/*
 * Splits the ELF file's .debug_info section into units at construction and answers lookups of
 * debugging entries across them. initialize walks the section with readUnit, which reads the
 * shared unit header. For compile and split-compile units it hands on to readCompilationUnit,
 * which reads the rest of the header and slices out the unit's entry bytes as CompilationUnitData.
 * Each read moves a shared ReadOnlyMemory past the unit. Once done, parsingLocation is cleared and
 * compilationUnits holds the units in section order. Lookups go through getUnits, which parses
 * first under the lock if that has not happened, then search the units in order and return the
 * first match.
 */
using Microsoft.Extensions.Logging;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Units;
using Jalvara.Unix.DebugLibrary.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Jalvara.Unix.DebugLibrary.DebugInfos;

internal class DebugInfoTable : IDebugInfoTable, IDebugInfoLoader
{
    private enum ParsingState
    {
        CompilationUnit,
        Die,
    }

    private sealed class ParsingLocation
    {
        public CompilationUnitData CompilationUnit;
        public ReadOnlyMemory<byte> UnparsedData;
        public ParsingState ParsingState;
    }

    private readonly ILogger<DebugInfoTable> log;
    private readonly ILoggerFactory loggerFactory;
    private readonly IElfFile elf;
    private readonly object sync = new object();
    private List<IDwarfUnit>? compilationUnits;
    /// <summary>
    /// Non-null means parsing is still pending; initialize sets it to null, which is what
    /// DoneParsing tests.
    /// </summary>
    private ParsingLocation? parsingLocation = new ParsingLocation();

    [MemberNotNullWhen(false, nameof(parsingLocation))]
    [MemberNotNullWhen(true, nameof(compilationUnits))]
    internal bool DoneParsing => parsingLocation == null;

    private ReadOnlyMemory<byte> m_debugInfoSection;
    /// <summary>
    /// Fetched from the ELF file on first use and cached; since emptiness is the cache test, an
    /// empty section is fetched again on each access.
    /// </summary>
    private ReadOnlyMemory<byte> DebugInfoSection => m_debugInfoSection.IsEmpty
        ? (m_debugInfoSection = elf.GetSectionContent(".debug_info"))
        : m_debugInfoSection;
    IElfFile IDebugInfoLoader.File => elf;
    /// <summary>
    /// The constructor runs initialize, so DoneParsing already holds once an instance exists and
    /// this gives the number of parsed units.
    /// </summary>
    public int CompilationUnitCount { get => DoneParsing ? compilationUnits.Count : throw new NotImplementedException(); }

    internal DebugInfoTable(IElfFile elf, ILoggerFactory? log = null)
    {
        loggerFactory = AppLog.Safe(log);
        this.log = loggerFactory.CreateLogger<DebugInfoTable>();
        this.elf = elf;
        initialize();
    }

    string IDebugInfoLoader.GetString(ulong offset) => elf.Strings.GetAt(offset);

    [MemberNotNull(nameof(compilationUnits))]
    private void initialize()
    {
        log.LogDebug("Initializing debug info table");

        List<IDwarfUnit> list = new();
        var remaining = DebugInfoSection;
        while (remaining.Length > 0)
        {
            // The unit's start within the section: for a 200-byte section with 116 bytes left
            // after the first unit, the second unit starts at 84.
            var offset = DebugInfoSection.Length - remaining.Length;
            log.LogInformation("Creating CU at Offset: {offset}", offset);
            // readUnit moves remaining past the unit it reads.
            var cu = readUnit((ulong)offset, ref remaining);
            list.Add(cu);
        }

        this.parsingLocation = null;
        this.compilationUnits = list;

    }

    [MemberNotNull(nameof(compilationUnits))]
    private void ensureInitialized()
    {
        // The lock serializes the check and the parse so two callers cannot both parse and replace
        // the list.
        lock (sync)
        {
            if (DoneParsing)
                return;

            initialize();
        }
    }

    private IDwarfUnit readUnit(ulong sectionOffset, ref ReadOnlyMemory<byte> remaining)
    {
        MemoryReader reader = new MemoryReader(remaining);

        // Versioned prefix is shared

        uint unitLength = reader.ReadUnitLength();
        // Offset just after the length field; the unit length counts bytes from here, so
        // readCompilationUnit measures the header against it.
        ulong startOffset = reader.Offset;
        DwarfVersion version = reader.ReadUInt16<DwarfVersion>();

        // Before version 5 there is no unit type field, so every such unit is read as a compile
        // unit.
        DwarfUnitKind unitKind = DwarfUnitKind.Compile;
        if (version == DwarfVersion.Version5)
            reader.Read(ref unitKind);

        IDwarfUnit data;
        switch (unitKind)
        {
            case DwarfUnitKind.Compile:
            case DwarfUnitKind.SplitCompile:
                // reader.IntSize was set by ReadUnitLength: 64-bit after a 0xFFFFFFFF prefix,
                // 32-bit otherwise.
                data = readCompilationUnit(sectionOffset, unitLength, startOffset, unitKind, version, reader.IntSize, ref reader);
                break;

            case DwarfUnitKind.Type:
            case DwarfUnitKind.SplitType:
                throw new NotImplementedException();

            default:
                throw new NotImplementedException();
        }

        // The reader now sits after the unit, so the caller's remaining starts at the next one.
        remaining = reader.Buffer;
        return data;
    }

    private CompilationUnitData readCompilationUnit(ulong sectionOffset, uint unitLength, ulong startOffset, DwarfUnitKind tag, DwarfVersion version, DwarfIntSize intSize, ref MemoryReader reader)
    {
        ulong abbrevOffset;
        var pointerSize = DwarfAddressSize.None;
        // Version 5 puts the address size before the abbreviation offset; earlier versions put it
        // after.
        if (version == DwarfVersion.Version5)
        {
            reader.Read(ref pointerSize);
            abbrevOffset = reader.ReadInt(intSize);
        }
        else
        {
            abbrevOffset = reader.ReadInt(intSize);
            reader.Read(ref pointerSize);
        }

        // Unit length less the header bytes read past the length field. Example: 32-bit version 4
        // with length 0x50 has 2+4+1 = 7 header bytes after the length, so 73 entry bytes follow.
        var dataLen = (int)(unitLength - (reader.Offset - startOffset));
        var compUnitData = reader.Buffer.Slice(0, dataLen);

        // Skips the entry bytes so the reader ends at the next unit; the entries are decoded later
        // from the slice.
        reader.Advance(dataLen);

        return new CompilationUnitData(this, compUnitData, sectionOffset, abbrevOffset, pointerSize, tag, intSize, loggerFactory);
    }

    public bool TryGetEntry(Predicate<DebugInformationEntry> predicate, [NotNullWhen(true)] out DebugInformationEntry? entry)
    {
        // Only units implementing ICompilationUnitData are searched; entries are walked unit by
        // unit in section order and the first match wins.
        foreach (var die in getUnits().OfType<ICompilationUnitData>()
            .SelectMany(x => x.GetEntries()))
        {
            if (predicate.Invoke(die))
            {
                entry = die;
                return true;
            }
        }

        entry = null;
        return false;
    }

    public bool TryGetEntry(string name, [NotNullWhen(true)] out DebugInformationEntry? entry)
    {
        foreach (var unit in getUnits())
        {
            // Each unit does its own name lookup; the first unit that finds one ends the search.
            if (unit.TryGetEntry(name, out entry))
                return true;
        }

        entry = null;
        return false;
    }

    public DebugInformationEntry GetEntry(string name)
    {
        if (!TryGetEntry(name, out var entry))
            throw new NotImplementedException();

        return entry;
    }

    internal IEnumerable<CompilationUnitData> GetCompilationUnits() =>
        getUnits().OfType<CompilationUnitData>();

    private IEnumerable<IDwarfUnit> getUnits()
    {
        ensureInitialized();
        return compilationUnits;
    }
}
