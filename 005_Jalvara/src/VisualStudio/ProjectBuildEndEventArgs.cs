/*
 * Carries a project hierarchy together with whether that project's build finished successfully.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Events;

namespace Jalvara.VisualStudio
{
  public sealed class ProjectBuildEndEventArgs : HierarchyEventArgs
  {
    public ProjectBuildEndEventArgs(IVsHierarchy hierarchy, bool succeeded) : base(hierarchy)
    {
      Succeeded = succeeded;
    }

    public bool Succeeded { get; }
  }
}
