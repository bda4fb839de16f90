/*
 * Opens an ELF binary to find C++ class methods by demangled signature or by predicate, list
 * demangled symbol names and list needed shared libraries. Compilation units are wrapped lazily.
 * TryGetMethod first searches the units already wrapped, then walks the remaining units from the
 * debug info, caching each one and stopping at the first match. Later searches therefore resume
 * where earlier ones stopped. DoneLoading reports when every unit is cached, so a search that
 * fails after that skips the walk.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using Jalvara.Unix.DebugLibrary.Units;
using ELFSharp.ELF;
using ELFSharp.ELF.Sections;
using CxxDemangler;
using static Jalvara.IO.PathUtils.Unix;

using StringTable = Jalvara.Unix.DebugLibrary.Elf.StringTable;

namespace Jalvara.Unix.DebugLibrary {
    /// <summary>
    /// Warning: timeconsuming
    /// </summary>
    public sealed class ElfDebugBinary : IDisposable {
        private readonly ElfFile elf;
        /// <summary>
        /// /!\ debug only
        /// </summary>
        private readonly ILogger<ElfDebugBinary>? log;
        /// <summary>
        /// Stays null until the first search walks the units; after that it maps each unit's data
        /// to its wrapper.
        /// </summary>
        private Dictionary<CompilationUnitData, CompilationUnit>? compilationUnits;
        /// <summary>
        /// False while the cache is null, because a null count never equals the unit count.
        /// </summary>
        internal bool DoneLoading =>
            compilationUnits?.Count == elf.DebugInfos.CompilationUnitCount
            ;
        public bool Is64Bit => elf.Is64Bit;

        internal ElfDebugBinary(ElfFile elf, ILogger<ElfDebugBinary>? log = null) {
            this.elf = elf;
            this.log = log;
        }
        internal ElfDebugBinary(IELF elf, ILoggerFactory? loggerFactory = null) {
            this.elf = new ElfFile(elf, AppLog.Safe(loggerFactory));
        }

        public ElfDebugBinary(string path) {
            elf = new ElfFile(path);
        }

        /// <summary>
        /// Methods with no linkage name have a null signature, so they never match a non-null name.
        /// </summary>
        public ClassMethodDebugInfo GetMethod(string name)
            => GetMethod(x => string.Equals(x.Signature, name, StringComparison.Ordinal));
        [return: NotNull]
        public ClassMethodDebugInfo GetMethod(Func<ClassMethodDebugInfo, bool> predicate){
            if (!TryGetMethod(predicate, out var method)){
                throw new NotImplementedException();
            }

            return method;
        }

        public bool TryGetMethod(Func<ClassMethodDebugInfo, bool> predicate, [NotNullWhen(true)]out ClassMethodDebugInfo? method)
        {
            // Searching cached units can still cache new methods, because GetClassMethods goes on
            // past what earlier searches reached.
            if (compilationUnits is {}){
                method 
                    = compilationUnits.Values.SelectMany(x => x.GetClassMethods()).FirstOrDefault(predicate);
                if (method is {}){
                    return true;
                }
            }

            // Every unit was searched in full above, so walking them again could find nothing.
            if (DoneLoading) {
                method = null;
                return false;
            }

            foreach(var item in elf.DebugInfos.GetCompilationUnits())
            {
                CompilationUnit compUnit;

                if(compilationUnits is null) {
                    compilationUnits = new(elf.DebugInfos.CompilationUnitCount);
                }

                // Cached units were already searched in the first pass.
                if (compilationUnits.ContainsKey(item)) {
                    continue;
                }

                // The unit is cached before its methods are tested, so an early return still
                // records it, and the first pass of the next search covers its remaining methods.
                compUnit = new CompilationUnit(item);
                compilationUnits.Add(item, compUnit);
                foreach (var classMethod in compUnit.GetClassMethods())
                {
                    if (predicate(classMethod)){
                        method = classMethod;
                        return true;
                    }
                }
            }

            method = null;
            return false;
        }

        /// <summary>
        /// Returns false without throwing when the file is missing or ELFSharp cannot load it.
        /// </summary>
        public static bool TryOpen(string source, ILoggerFactory loggerFactory, [NotNullWhen(true)] out ElfDebugBinary? binary) {
            if (!File.Exists(source) || !ELFReader.TryLoad(source, out var elf)) {
                binary = null;
                return false;
            }

            binary = new ElfDebugBinary(elf, loggerFactory);
            return true;
        }

        /// <summary>
        /// Returns an empty sequence when there is no .symtab section; each symbol name is
        /// demangled lazily.
        /// </summary>
        public IEnumerable<string> GetSymbolNames() {
            var symbolSection = elf.GetSymbolSection();
            if (symbolSection is null) {
                return Enumerable.Empty<string>();
            }
            return symbolSection.Entries
                .Select(x => CxxDemangler.CxxDemangler.Demangle(x.Name, true));
        }

        void IDisposable.Dispose() => Close();

        /// <summary>
        /// Release all underlying file stream.
        /// </summary>
        public void Close() {
            if (elf is {}) {
                Guard.SafeDispose(elf, null);
            }
        }

        /// <summary>
        /// Yields the DT_NEEDED entries of every dynamic section as names read from .dynstr. The
        /// entry's value is that string's offset, stored as ulong in 64-bit files and uint in
        /// 32-bit ones.
        /// </summary>
        public IEnumerable<string> GetShLibDependencies() {
            var needed = elf.GetDynamicSections()
                .SelectMany(x => x.Entries)
                .Where(x => x.Tag == DynamicTag.Needed);
            foreach (var item in needed) {
                ulong offset = Is64Bit
                    ? ((DynamicEntry<ulong>)item).Value
                    : ((DynamicEntry<uint>)item).Value;
                yield return elf.DynamicStrings.GetAt(offset);
            }
        }
    }
}
