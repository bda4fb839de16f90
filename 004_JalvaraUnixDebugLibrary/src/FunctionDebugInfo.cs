/*
 * Wraps a function's debug entry and reads its declared line and column on each access. IMember is
 * the shape that ClassMethodDebugInfo also implements.
 */
using Jalvara.Unix.DebugLibrary.DebugInfos;

namespace Jalvara.Unix.DebugLibrary {
    public class FunctionDebugInfo
    {
        private DebugInformationEntry entry;
        /// <summary>
        /// Reads the values as int straight from the entry, with no presence check.
        /// </summary>
        public int Line => entry.GetInt(Utils.DwarfAttributeKind.DeclLine);
        public int Column => entry.GetInt(Utils.DwarfAttributeKind.DeclColumn);

        public CompilationUnit CompilationUnit { get; }

        internal FunctionDebugInfo(CompilationUnit compilationUnit, DebugInformationEntry entry) {
            this.CompilationUnit = compilationUnit;
            this.entry = entry;
        }
    }

    public interface IMember {
        CompilationUnit CompilationUnit { get; }
        uint Line { get; }
        uint Column { get;}
    }
}
