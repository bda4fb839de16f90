using System;
using Microsoft.VisualStudio.Debugger.Interop.Internal;

namespace Jalvara.VisualStudio.Debugger
{
    /// <summary>
    /// Maps debugger event interface ids to the ones treated as internal to the IDE, so callers can
    /// filter them out.
    /// </summary>
    public static class AD7Utils
    {
        /// <summary>
        /// Matches by interface GUID only; any id not among the four compared here returns false.
        /// </summary>
        public static bool IsKnownVsInternalEvent(this Guid riidEvent)
        {
            // This list should be kept up to date on the debugger team side and the LinuxDebugger side.
            // In the future we may want to rethink this approach if other projects need to support Linux debugging.
            return
                riidEvent == typeof(IDebugExpressionsDirtyEvent).GUID
                || riidEvent == typeof(IDebugExitBreakStateEvent).GUID
                || riidEvent == typeof(IDebugNoSourceAvailableEvent).GUID
                || riidEvent == typeof(IDebugEnterBreakStateEvent).GUID;
        }
    }

}
