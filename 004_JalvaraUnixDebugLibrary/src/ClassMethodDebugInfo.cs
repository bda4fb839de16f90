using System;
using System.Diagnostics.Contracts;

using CxxDemangler;
using Jalvara.Unix.DebugLibrary.DebugInfos;

namespace Jalvara.Unix.DebugLibrary {
    public sealed class ClassMethodDebugInfo : IMember
    {
        private readonly DebugInformationEntry entry;
        private readonly Lazy<string?> signature;
        public CompilationUnit CompilationUnit { get; }
        /// <example>
        /// Test::foo(int, double*)
        /// </example>
        public string? Signature => signature.Value;

        /// <summary>
        /// The casts to uint reinterpret the declared line and column read from the entry; each is
        /// 0 when the entry has none, as for a destructor the compiler wrote.
        /// </summary>
        public uint Line => entry.Has(Utils.DwarfAttributeKind.DeclLine) ? (uint) entry.GetDeclLine() : 0;
        public uint Column => entry.Has(Utils.DwarfAttributeKind.DeclColumn) ? (uint) entry.GetDeclColumn() : 0;

        internal ClassMethodDebugInfo(CompilationUnit compilationUnit, DebugInformationEntry entry) {
            CompilationUnit = compilationUnit;
            this.entry = entry;
            // The signature is demangled only on first access and then cached; it is null when the
            // entry has no linkage name.
            signature = new(() => {
                var linkageName = this.entry.LinkageName;
                if (linkageName.IsMissing()) {
                    return null;
                }

                return CxxDemangler.CxxDemangler.Demangle(linkageName, true);
            });
        }
    }
}
