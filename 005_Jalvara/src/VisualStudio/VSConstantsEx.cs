/*
 * Collects constants for talking to Visual Studio and MSBuild: an HRESULT, project-kind and
 * code-model language GUID strings, MSBuild property names and output group names. Nothing here
 * runs; callers compare or pass these values as they are.
 */
namespace Jalvara.VisualStudio
{
    public static class VSConstantsEx
    {
        /// <summary>
        /// The hexadecimal literal exceeds int.MaxValue, and the unchecked cast keeps its bit
        /// pattern. The constant is therefore a negative int, as HRESULT failure codes are.
        /// </summary>
        public const int E_XML_ATTRIBUTE_NOT_FOUND = unchecked((int)0x8004C738);

        internal class ProjectKindConstants
        {
            /// <summary>
            /// Written in lowercase inside braces, unlike the uppercase code-model GUIDs below, so
            /// ordinal string comparisons against it are case-sensitive.
            /// </summary>
            internal const string FSharpProjectKindString = "{f2a71f9b-5d33-465a-a702-920d77279786}";
        }

        /// <summary>
        /// Kept as braced GUID strings rather than Guid values, so callers compare text.
        /// </summary>
        internal static class CodeModelLanguageConstants
        {
            internal const string VsCMLanguageVC = "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}";

            internal const string VsCMLanguageVB = "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}";

            internal const string VsCMLanguageCSharp = "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}";
        }

        public static class MSBuildProperties
        {
            /// <summary>
            /// Each value equals its constant's name, which is the property name as MSBuild spells
            /// it; MSBuild itself treats property names case-insensitively.
            /// </summary>
            public const string OutDir = "OutDir";
            public const string OutputPath = "OutputPath";
            public const string TargetPath = "TargetPath";
            public const string AssemblyName = "AssemblyName";
            public const string RootNamespace = "RootNamespace";
            public const string TestProject = "TestProject";
            public const string IsTestProject = "IsTestProject";
            public const string CLRSupport = "CLRSupport";

            public static class FileProperties
            {
                /// <summary>
                /// FileProperties.TargetPath repeats the outer TargetPath value, so both refer to
                /// the same name.
                /// </summary>
                public const string TargetPath = "TargetPath";
                public const string FinalOutputPath = "FinalOutputPath";
            }
        }

        /// <summary>
        /// The class is public but every member is internal, so code outside this assembly sees the
        /// class but none of its constants. Each value equals its constant's name.
        /// </summary>
        public static class WellKnownOutputGroups
        {
            internal const string DebugSymbolsProjectOutputGroup = "DebugSymbolsProjectOutputGroup";
            internal const string ContentFilesProjectOutputGroup = "ContentFilesProjectOutputGroup";
            internal const string DocumentationProjectOutputGroupDependencies = "DocumentationProjectOutputGroupDependencies";
            internal const string SGenFilesOutputGroup = "SGenFilesOutputGroup";
            internal const string LocalizedResourceDlls = "LocalizedResourceDlls";
            internal const string ContentFiles = "ContentFiles";
            internal const string DesignerRuntimeImplementationProjectOutputGroup = "DesignerRuntimeImplementationProjectOutputGroup";
            internal const string SourceFilesProjectOutputGroup = "SourceFilesProjectOutputGroup";
            internal const string DebugSymbolsProjectOutputGroupDependencies = "DebugSymbolsProjectOutputGroupDependencies";
            internal const string SatelliteDllsProjectOutputGroup = "SatelliteDllsProjectOutputGroup";
            internal const string BuiltProjectOutputGroup = "BuiltProjectOutputGroup";
            internal const string Symbols = "Symbols";
            internal const string SGenFilesOutputGroupDependencies = "SGenFilesOutputGroupDependencies";
            internal const string SourceFiles = "SourceFiles";
            internal const string PublishItemsOutputGroup = "PublishItemsOutputGroup";
            internal const string Built = "Built";
            internal const string XmlSerializer = "XmlSerializer";
            internal const string Documentation = "Documentation";
            internal const string DocumentationProjectOutputGroup = "DocumentationProjectOutputGroup";
            internal const string PriFilesOutputGroup = "PriFilesOutputGroup";
            internal const string BuiltProjectOutputGroupDependencies = "BuiltProjectOutputGroupDependencies";
            internal const string ReferenceCopyLocalPathsOutputGroup = "ReferenceCopyLocalPathsOutputGroup";
            internal const string SatelliteDllsProjectOutputGroupDependencies = "SatelliteDllsProjectOutputGroupDependencies";
            internal const string SDKRedistOutputGroup = "SDKRedistOutputGroup";
        }
    }
}
