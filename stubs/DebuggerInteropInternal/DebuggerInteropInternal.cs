// Stand-in for the four Microsoft.VisualStudio.Debugger.Interop.Internal debugger event interfaces: the
// IDE-private interop assembly that declares them is served by no package registry. Plain empty
// declarations in the same namespace.
// The IIDs below are this stand-in's own values, not the IDE's: inside a real IDE no event would
// match them until the real IIDs are put in.
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Debugger.Interop.Internal {
    [Guid("6c1f7a52-0d3e-4b8a-9e21-5a7c3d904e11")]
    public interface IDebugExpressionsDirtyEvent { }

    [Guid("6c1f7a52-0d3e-4b8a-9e21-5a7c3d904e12")]
    public interface IDebugExitBreakStateEvent { }

    [Guid("6c1f7a52-0d3e-4b8a-9e21-5a7c3d904e13")]
    public interface IDebugNoSourceAvailableEvent { }

    [Guid("6c1f7a52-0d3e-4b8a-9e21-5a7c3d904e14")]
    public interface IDebugEnterBreakStateEvent { }
}
