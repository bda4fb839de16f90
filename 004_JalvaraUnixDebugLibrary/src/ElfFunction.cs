/*
 * Exposes the name of the 64-bit ELF symbol entry it wraps.
 */
using ELFSharp.ELF;
using ELFSharp.ELF.Sections;

namespace Jalvara.Unix.DebugLibrary {
    public sealed class ElfFunction {
        private readonly SymbolEntry<ulong> symbol;

        internal ElfFunction(SymbolEntry<ulong> symbol){
            this.symbol = symbol;
        }
        public string Name => symbol.Name;
    }
}
