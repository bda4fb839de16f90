/*
 * Wraps an ELFSharp image. It reads section bytes by name and caches them, and builds the debug
 * info table, the line program table and the string tables from those bytes on first access. The
 * same logger factory is passed to every part it builds. Disposing it disposes the underlying ELF
 * image.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

using Jalvara.Unix.DebugLibrary.Abbreviations;
using Jalvara.Unix.DebugLibrary.Elf;
using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Locations;

namespace Jalvara.Unix.DebugLibrary {
    using ELFSharp.ELF.Sections;
    using Jalvara.Unix.DebugLibrary.Utils;

    /// <summary>
    /// Represent an .elf file structure. It allows reading of it's sections, symbols or dwarf debug information,
    /// but also <strong>line numbers</strong>.
    /// </summary>
    internal class ElfFile : IElfFile, IDisposable {
        private readonly ELFSharp.ELF.IELF elf;
        private readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Section bytes keyed by name, read once from the image; later reads reuse the stored
        /// array.
        /// </summary>
        private readonly Dictionary<string, byte[]> m_sections = new Dictionary<string, byte[]>();

        /// <summary>
        /// Built on first access through the properties below and kept after that.
        /// </summary>
        private DebugInfoTable? infos;
        private StringTable? debugStrings, strings, dynamicStrings;
        private bool disposed;
        private LineProgramTable? linePrograms;

        public bool Is64Bit => elf.Class == ELFSharp.ELF.Class.Bit64;
        IDebugInfoTable IElfFile.DebugInfos => this.DebugInfos;
        /// <summary>
        /// The interface's Strings maps to .debug_str, not .strtab.
        /// </summary>
        IStringTable IElfFile.Strings => DebugStrings;
        /// <summary>
        /// Represent the .debug_info section.
        /// </summary>
        public DebugInfoTable DebugInfos => infos ??= new DebugInfoTable(this, loggerFactory);
        /// <summary>
        /// Line numbers program table.
        /// </summary>
        public LineProgramTable LinePrograms => linePrograms ??= new LineProgramTable(this, loggerFactory);
        /// <summary>
        /// .debug_str section, filled with string.
        /// </summary>
        public StringTable DebugStrings => debugStrings ??= new StringTable(GetSectionContent(".debug_str"), loggerFactory.CreateLogger<StringTable>());
        /// <summary>
        /// .strtab section, filled with string.
        /// </summary>
        public StringTable Strings => strings ??= new StringTable(GetSectionContent(".strtab"), loggerFactory.CreateLogger<StringTable>());

        public StringTable DynamicStrings => dynamicStrings ??= new StringTable(GetSectionContent(".dynstr"), loggerFactory.CreateLogger<StringTable>());

        /// <summary>
        /// Loads the image from a path; a null factory becomes one that logs nothing.
        /// </summary>
        internal ElfFile(string elf, ILoggerFactory? log = null) {
            this.elf = ELFSharp.ELF.ELFReader.Load(elf);
            loggerFactory = AppLog.Safe(log);
        }
        internal ElfFile(ELFSharp.ELF.IELF elf, ILoggerFactory? log = null) {
            this.elf = elf;
            loggerFactory = AppLog.Safe(log);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException naming the section when it is absent.
        /// </summary>
        public ReadOnlyMemory<byte> GetSectionContent(string sectionName) {
            if (!TryGetSectionContent(sectionName, out var content)) {
                throw new ArgumentOutOfRangeException(nameof(sectionName), "Section " + sectionName + " not found");
            }

            return content;
        }

        /// <summary>
        /// Only sections that are found are cached, so a missing name is looked up in the image
        /// again on each call.
        /// </summary>
        public bool TryGetSectionContent(string sectionName, out ReadOnlyMemory<byte> section)
        {
            if (!m_sections.TryGetValue(sectionName, out var value))
            {
                if (!elf.TryGetSection(sectionName, out var elfSection)) {
                    section = ReadOnlyMemory<byte>.Empty;
                    return false;
                }
                value = elfSection.GetContents();
                m_sections.Add(sectionName, value);
            }

            section = value;
            return true;
        }

        void IDisposable.Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void CheckNotDisposed(){
            if (disposed) {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
        /// <summary>
        /// The disposed flag is set either way, but the image is disposed only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            disposed = true;
            if (disposing){
                elf.Dispose();
            }
        }

        /// <summary>
        /// Null when there is no .symtab; the section found is cast to ISymbolTable.
        /// </summary>
        internal ISymbolTable? GetSymbolSection() {
            return elf.TryGetSection(".symtab", out var section) ? (ISymbolTable)section : null;
        }

        internal IEnumerable<ELFSharp.ELF.Sections.IDynamicSection> GetDynamicSections()
            => elf.GetSections<ELFSharp.ELF.Sections.IDynamicSection>();
    }

    static class Extensions {
        /// <summary>
        /// Throws NotImplementedException when GetSection yields null.
        /// </summary>
        public static byte[] GetSectionContent(this ELFSharp.ELF.IELF elf, string name) {
            var section = elf.GetSection(name);
            if (section is null) {
                throw new NotImplementedException();
            }

            return section.GetContents();
        }
    }
}
