/*
 * Parses the debugging information entries of one compilation unit from its slice of the section.
 * ReadEntry decodes one entry: it reads an abbreviation code, looks it up in this unit's
 * AbbreviationTable, and then either copies a fixed-length block or lets the entry read its own
 * attributes. Lookups scan GetAllEntries in order and skip the compile_unit entry. That entry
 * instead supplies Language, CompDir and Filename.
 */
using System.Diagnostics.CodeAnalysis;

using ELFSharp.ELF.Sections;

using Microsoft.Extensions.Logging;

using Jalvara.Unix.DebugLibrary.Abbreviations;
using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Utils;

namespace Jalvara.Unix.DebugLibrary.Units
{
    /// <summary>
    /// Abstracts all unit data units.
    /// </summary>
    internal sealed class CompilationUnitData
        : LazyParser<
            CompilationUnitData.ParsingState,
            DebugInformationEntry>,
        ICompilationUnitData, IDwarfUnit
    {
        private readonly ReadOnlyMemory<byte> sectionData;
        private readonly ulong sectionOffset;
        private readonly AbbreviationTable table;
        private IDebugInfoLoader loader;
        private readonly object sync = new();
        private readonly List<DebugInformationEntry> dies = new();
        private readonly ILoggerFactory loggerFactory;

        public ulong AbbrevOffset { get; }

        /// <summary>
        /// Taken from the compile_unit entry. getUnitDie uses First, so a unit with no such entry
        /// throws here and in CompDir and Filename.
        /// </summary>
        public DwarfLanguageKind Language =>
            getUnitDie()
                .GetEnum<DwarfLanguageKind>(DwarfAttributeKind.Language);

        public DwarfIntSize IntSize { get; private set; }

        public DwarfUnitKind Tag { get; }
        public DwarfAddressSize PointerSize { get; }

        IDebugInfoLoader IDwarfUnit.Loader => loader;

        /// <summary>
        /// CompDir and Filename throw when the unit entry lacks the attribute, so callers get
        /// either a string or an exception, never null.
        /// </summary>
        public string CompDir =>
            getUnitDie().GetString(DwarfAttributeKind.CompDir)
            ?? throw new Exception();

        public string Filename =>
            getUnitDie().GetString(DwarfAttributeKind.Name)
            ?? throw new Exception();

        private protected override LazyLoadingMode LazyLoadingMode => LazyLoadingMode.ReadAllBuffer;

        public CompilationUnitData(
            IDebugInfoLoader loader,
            ReadOnlyMemory<byte> dieEntries,
            ulong sectionOffset,
            ulong abbrevOffset,
            DwarfAddressSize addrSize,
            DwarfUnitKind tag,
            DwarfIntSize intSize,
            ILoggerFactory loggerFactory
        ) : base(dieEntries, AppLog.Safe(loggerFactory).CreateLogger<CompilationUnitData>())
        {
            IntSize = intSize;
            // The parsing state gets the same loader as the unit, so both see one loader.
            parsingState.Loader = loader;
            this.sectionData = dieEntries;
            this.sectionOffset = sectionOffset;
            this.PointerSize = addrSize;
            this.Tag = tag;
            this.AbbrevOffset = abbrevOffset;
            this.loader = loader;
            this.loggerFactory = loggerFactory;

            table = new AbbreviationTable(this, loader, abbrevOffset, loggerFactory);
        }

        private bool isUnitDie(DebugInformationEntry entry)
        {
            return entry.Tag == DW_TAG.compile_unit;
        }

        internal IEnumerable<DebugInformationEntry> GetEntries(DW_TAG tag)
        {
            return GetAllEntries().Where(x => x.Tag == tag);
        }

        IEnumerable<DebugInformationEntry> ICompilationUnitData.GetEntries()
            => GetAllEntries();

        /// <summary>
        /// Returns the first non-unit entry whose linkage name, or else plain name, equals name
        /// ordinally. Each entry is tested on both names before moving on, so an earlier entry that
        /// matches by plain name wins over a later entry that matches by linkage name.
        /// </summary>
        public bool TryGetEntry(
            string name,
            [NotNullWhen(true)] out DebugInformationEntry? entry
        )
        {
            entry = null;
            foreach (var item in GetAllEntries())
            {
                if (isUnitDie(item)) continue;

                if (item.HasLinkageName
                    && string.Equals(name, item.LinkageName, StringComparison.Ordinal))
                {

                    entry = item;
                    break;
                }
                else if (item.HasName
                     && string.Equals(name, item.Name, StringComparison.Ordinal))
                {
                    entry = item;
                    break;
                }
            }

            return entry != null;
        }

        /// <summary>
        /// A null tag means entries of every tag are tested.
        /// </summary>
        internal override bool TryGetEntry(
            Func<DebugInformationEntry, bool> predicate,
            [NotNullWhen(true)] out DebugInformationEntry? entry
        ) => TryGetEntry(predicate, null, out entry);

        /// <summary>
        /// Returns the first entry in parse order that has the given tag (when one is given), is
        /// not the compile_unit entry, and satisfies the predicate. The predicate is not called for
        /// skipped entries.
        /// </summary>
        public bool TryGetEntry(
            Func<DebugInformationEntry, bool> predicate,
            DW_TAG? tag,
            [NotNullWhen(true)] out DebugInformationEntry? entry
        )
        {
            foreach (var item in GetAllEntries())
            {
                if (tag is not null && item.Tag != tag)
                    continue;

                if (isUnitDie(item))
                    continue;

                if (predicate(item))
                {
                    entry = item;
                    return true;
                }
            }
            entry = null;
            return false;
        }

        private DebugInformationEntry getUnitDie()
        {
            return GetAllEntries().First(isUnitDie);
        }

        private protected override DebugInformationEntry ReadEntry(ref MemoryReader reader)
        {
            // IntSize is set first so that forms read with ReadInt, such as Strp and SecOffset,
            // take 4 or 8 bytes for this unit. Code 0 is a DWARF null entry, which ends a sibling
            // list, and yields null.
            reader.IntSize = this.IntSize;
            var abbrevCode = reader.ReadULEB128();

            if (abbrevCode == 0)
            {
                return null;
            }

            var abbrev = table.GetByCode(abbrevCode);

            LoggerMessages.DieReadStart(log, abbrevCode, abbrev.AttributeCount);

            // contentStart lies just after the abbreviation code. For a variable-length
            // abbreviation, Length is the number of bytes consumed from there; for example,
            // attributes spanning offsets 0x20 to 0x2A give Length 10.
            var contentStart = reader.Offset;
            // A fixed-length abbreviation is copied whole into the entry. Otherwise the entry
            // starts empty and fills itself from the reader below.
            var dieRawData = abbrev.HasFixedLength
                ? reader.ReadData(abbrev.FixedLength)
                : ReadOnlyMemory<byte>.Empty;

            var entry = new DebugInformationEntry(
                this,
                abbrevCode,
                abbrev,
                dieRawData,
                abbrev.AttributeCount,
                loggerFactory.CreateLogger<DebugInformationEntry>()
            );

            if (!abbrev.HasFixedLength)
            {
                entry.ReadAttributes(ref reader);
                var length = reader.Offset - contentStart;
                entry.Length = (int)length;
            }

            return entry;
        }

        /// <summary>
        /// Matches when the abbreviation offset minus this unit's section offset equals offset. For
        /// example, AbbrevOffset 0x150 and sectionOffset 0x100 match offset 0x50.
        /// </summary>
        bool IDwarfUnit.IsAbbrevOffset(ulong offset)
        {
            return (this.AbbrevOffset - sectionOffset) == offset;
        }

        /// <summary>
        /// Adds the loader to the base parsing state. It stays null until the unit's constructor
        /// assigns it.
        /// </summary>
        internal sealed class ParsingState : LazyParsingState
        {
            public IDebugInfoLoader? Loader;

            public ParsingState() : base()
            {
                Loader = null;
            }
        }
    }

}
