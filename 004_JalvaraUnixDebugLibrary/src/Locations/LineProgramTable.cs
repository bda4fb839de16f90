/*
 * Splits the .debug_line section of an ELF file into line program units. LoadSectionData supplies
 * the section bytes. ReadEntry reads one unit from the reader it is given: it reads the unit
 * length, copies exactly that many bytes into a ProgramHeader, and leaves the reader at the start
 * of the next unit.
 */
using ELFSharp.ELF.Sections;

using Microsoft.Extensions.Logging;

using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Infrastructure;

namespace Jalvara.Unix.DebugLibrary.Locations
{
    /// <summary>
    /// Abstracts programs for line numbers.
    /// </summary>
    internal sealed class LineProgramTable
        : LazyParser<ProgramHeader>
    {
        private readonly IElfFile file;

        public LineProgramTable(IElfFile file, ILoggerFactory loggerFactory)
            : base(AppLog.Safe(loggerFactory).CreateLogger<LineProgramTable>())
        {
            this.file = file;
        }

        private protected override ReadOnlyMemory<byte> LoadSectionData()
            => file.GetSectionContent(".debug_line");

        private protected override ProgramHeader ReadEntry(ref MemoryReader reader)
        {
            var unitLength = reader.ReadUnitLength(out var lengthSize, out var intSize);

            // The logged size adds lengthSize to the unit length, so it covers the whole unit
            // including its own length field.
            log.LogDebug("Reading Line program header ({toRead}) at offset {offset}", (int)(lengthSize + unitLength), reader.Offset.ToHex());

            var programData = reader.ReadData((int)unitLength);
            return new ProgramHeader(this, programData, reader.IntSize);
        }
    }
}
