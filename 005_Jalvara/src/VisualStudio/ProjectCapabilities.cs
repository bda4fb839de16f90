/*
 * Collects project capability names as string constants and provides a check that a capability
 * name contains none of a fixed set of characters. Most constants use nameof, so each value equals
 * its identifier's spelling. The validity check looks only at characters and reads none of the
 * constants.
 */
namespace Jalvara.VisualStudio
{
  /// <summary>Defines constants for worker-provided project capabilities.</summary>
  public static class ProjectCapabilities
  {
    public const string AspNetCore = nameof(AspNetCore);
    public const string DotNetCoreWeb = nameof(DotNetCoreWeb);
    public const string DotNetCoreRazor = nameof(DotNetCoreRazor);
    public const string AllTargetOutputGroups = nameof(AllTargetOutputGroups);
    public const string AlwaysApplicable = "";
    public const string AssemblyReferences = nameof(AssemblyReferences);
    public const string AvoidAddingProjectGuid = nameof(AvoidAddingProjectGuid);
    public const string BuildWindowsDesktopTarget = nameof(BuildWindowsDesktopTarget);
    /// <summary>
    /// Written as a literal because the value's casing differs from the identifier. With nameof it
    /// would become "ComReferences", which would not match this capability's spelling.
    /// </summary>
    public const string ComReferences = "COMReferences";
    /// <summary>
    /// The value is all capitals, unlike the identifier.
    /// </summary>
    public const string Cps = "CPS";
    public const string CSharp = nameof(CSharp);
    public const string DiagnoseCapabilities = nameof(DiagnoseCapabilities);
    public const string DisableFileBasedDesignTimeBuildOptimization = nameof(DisableFileBasedDesignTimeBuildOptimization);
    public const string DynamicDependentFile = nameof(DynamicDependentFile);
    public const string HandlesOwnReload = nameof(HandlesOwnReload);
    public const string HostSetActiveProjectConfiguration = nameof(HostSetActiveProjectConfiguration);
    public const string IntegratedConsoleDebugging = nameof(IntegratedConsoleDebugging);
    public const string LanguageService = nameof(LanguageService);
    public const string Managed = nameof(Managed);
    public const string NestedProjects = nameof(NestedProjects);
    public const string NoGeneralDependentFileIcon = nameof(NoGeneralDependentFileIcon);
    public const string NotLoadedWithIDEIntegration = nameof(NotLoadedWithIDEIntegration);
    public const string OpenProjectFile = nameof(OpenProjectFile);
    public const string OutputGroups = nameof(OutputGroups);
    public const string PackageReferences = nameof(PackageReferences);
    public const string ParentVCProject = nameof(ParentVCProject);
    public const string PreserveFormatting = nameof(PreserveFormatting);
    public const string ProjectConfigurationsDeclaredAsItems = nameof(ProjectConfigurationsDeclaredAsItems);
    public const string ProjectConfigurationsDeclaredDimensions = nameof(ProjectConfigurationsDeclaredDimensions);
    public const string ProjectConfigurationsInferredFromUsage = nameof(ProjectConfigurationsInferredFromUsage);
    public const string ProjectReferences = nameof(ProjectReferences);
    public const string ReferencesFolder = nameof(ReferencesFolder);
    public const string RelativePathDerivedDefaultNamespace = nameof(RelativePathDerivedDefaultNamespace);
    public const string RenameNearbySimilarlyNamedImportsWithProject = nameof(RenameNearbySimilarlyNamedImportsWithProject);
    public const string RunningInVisualStudio = nameof(RunningInVisualStudio);
    /// <summary>
    /// The value's casing differs from the identifier, as with ComReferences.
    /// </summary>
    public const string SdkReferences = "SDKReferences";
    public const string SharedAssetsProject = nameof(SharedAssetsProject);
    public const string SharedImports = nameof(SharedImports);
    public const string SharedProjectReferences = nameof(SharedProjectReferences);
    public const string ShowMissingItemTypes = nameof(ShowMissingItemTypes);
    public const string SingleFileGenerators = nameof(SingleFileGenerators);
    public const string SortByDisplayOrder = nameof(SortByDisplayOrder);
    public const string SourceItemsFromImports = nameof(SourceItemsFromImports);
    public const string VB = nameof(VB);
    public const string VisualC = nameof(VisualC);
    public const string VisualStudioWellKnownOutputGroups = nameof(VisualStudioWellKnownOutputGroups);
    public const string WindowsXaml = nameof(WindowsXaml);
    public const string WindowsXamlCodeBehind = nameof(WindowsXamlCodeBehind);
    public const string WindowsXamlPage = nameof(WindowsXamlPage);
    public const string WindowsXamlResourceDictionary = nameof(WindowsXamlResourceDictionary);
    public const string WindowsXamlUserControl = nameof(WindowsXamlUserControl);
    public const string WinRTReferences = "WinRTReferences";
    public const string Pack = nameof(Pack);
    public const string TestContainer = nameof(TestContainer);
    public const string LaunchProfiles = nameof(LaunchProfiles);

    /// <summary>
    /// Holds the characters a capability name may not contain: quotes, separators, operators,
    /// brackets, space, tab, backspace and line breaks. Characters not listed, such as '.', '_',
    /// '#' and letters or digits, are accepted. For example, "My.Capability_2" passes.
    /// </summary>
    internal static readonly char[] DisallowedCharacters =
    [
        '"', '\'', '`', ':', ';', ',', '+', '-', '*', '/', '\\', '!', '~',
        '|', '&', '%', '$', '@', '^', '(', ')', '=', '{', '}', '[', ']',
        '<', '>', '?', ' ', '\t', '\b', '\n', '\r',
    ];

    /// <summary>
    /// Returns true when no character of the name is in DisallowedCharacters. IndexOfAny gives -1
    /// when nothing matches. For example, "DotNetCoreWeb" returns true, while "Foo-Bar" finds '-'
    /// at index 3 and returns false. The argument check runs before the scan.
    /// </summary>
    public static bool IsValidProjectCapabilityName(string projectCapability)
    {
      Guard.NotNullOrEmpty(projectCapability, nameof(projectCapability));
      // A single disallowed character anywhere in the name is enough to return false.
      return projectCapability.IndexOfAny(DisallowedCharacters) < 0;
    }
  }
}
