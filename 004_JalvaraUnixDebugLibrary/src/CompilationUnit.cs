/*
 * Wraps one parsed compilation unit. It exposes its file, directory and language, and finds a
 * function by name or a C++ class method by mangled name. Methods found by enumeration are cached
 * in a dictionary keyed by their debug entry, so later enumerations return the same objects.
 */
using CxxDemangler;
using System;
using System.Collections.Generic;
using System.Linq;

using Jalvara;
using Jalvara.Unix.DebugLibrary.Utils;
using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Units;
using static Jalvara.IO.PathUtils.Unix;

namespace Jalvara.Unix.DebugLibrary {
    public class CompilationUnit {
        public string Filename => data.Filename;
        public string CompilationDirectory => data.CompDir;
        /// <summary>
        /// An absolute file name is returned as is; a relative one is joined onto the compilation
        /// directory.
        /// </summary>
        public string FullPath =>
            IsAbsolutePath(Filename)
            ? Filename
            : Combine(CompilationDirectory, Filename);
        public DwarfLanguageKind Language => data.Language;

        internal bool IsCxx => Language.IsCplusplus();
        private readonly CompilationUnitData data;
        internal CompilationUnit(CompilationUnitData data) {
            this.data = data;
        }
        /// <summary>
        /// Cache of member wrappers keyed by entry; it is filled only by GetClassMethods.
        /// </summary>
        private readonly Dictionary<DebugInformationEntry, IMember> entries
            = new Dictionary<DebugInformationEntry, IMember>();

        /// <summary>
        /// Throws NotImplementedException when no entry has this name.
        /// </summary>
        public FunctionDebugInfo GetFunction(string name) {
            if (!data.TryGetEntry(name, out var entry)) {
                throw new NotImplementedException();
            }

            return new FunctionDebugInfo(this, entry);
        }
        internal ClassMethodDebugInfo GetClassMethod(string className, string methodName)
            => GetClassMethod(className + "::" + methodName);
        /// <summary>
        /// Only C++ units are accepted, and only trimmed names starting with "_ZN" are searched;
        /// any other name throws NotImplementedException, as does a name with no match.
        /// </summary>
        internal ClassMethodDebugInfo GetClassMethod(string qualifiedMethodName) {
            if (!IsCxx)  {
                throw new InvalidOperationException();
            }

            qualifiedMethodName = qualifiedMethodName.Trim();

            DebugInformationEntry? entry;
            if (qualifiedMethodName.StartsWith(Constants.CxxMangledNestedNamePrefix, StringComparison.Ordinal)) {
                tryFindByLinkageName(qualifiedMethodName, out entry);
            } else {
                throw new NotImplementedException();
            }

            if (entry is null){
                throw new NotImplementedException();
            }

            return new ClassMethodDebugInfo(this, entry);
        }

        /// <summary>
        /// Compares each subprogram entry's linkage name to the given name with an ordinal,
        /// case-sensitive comparison.
        /// </summary>
        private bool tryFindByLinkageName(string qualifiedMethodName, out DebugInformationEntry? entry) {
            return data.TryGetEntry(
                x => qualifiedMethodName.Equals(x.LinkageName, StringComparison.Ordinal),
                DW_TAG.subprogram,
                out entry
            );
        }

        /// <summary>
        /// Yields the cached methods first, then the subprogram entries with a containing type that
        /// are not yet cached. Each new wrapper is added to the cache only when the enumeration
        /// reaches it. A caller that stops early, like FirstOrDefault, leaves the rest for the next
        /// call.
        /// </summary>
        internal IEnumerable<ClassMethodDebugInfo> GetClassMethods() {
            var previous = entries.Values.OfType<ClassMethodDebugInfo>();
            var news
                = from x in data.GetEntries(DW_TAG.subprogram)
                  where !entries.ContainsKey(x) && x.Has(DwarfAttributeKind.ContainingType)
                  select new ClassMethodDebugInfo(this, x) is var f
                    ? doAdd(x, f)
                    : f;

            return previous.Concat(news);
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate key; the ContainsKey filter above keeps already
        /// cached entries from reaching here.
        /// </summary>
        private ClassMethodDebugInfo doAdd(DebugInformationEntry x, ClassMethodDebugInfo f) {
            entries.Add(x, f);
            return f;
        }
    }
}
