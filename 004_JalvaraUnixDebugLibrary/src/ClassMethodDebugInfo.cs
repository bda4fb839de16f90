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
        /// The casts to uint reinterpret the declared line and column read from the entry.
        /// </summary>
        public uint Line => (uint) entry.GetDeclLine();
        public uint Column => (uint) entry.GetDeclColumn();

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
