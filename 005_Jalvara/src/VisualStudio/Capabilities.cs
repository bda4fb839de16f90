/*
 * Holds a capability name as a compile-time constant string for shared checks.
 */
#nullable enable

namespace Jalvara.VisualStudio {
    public static class Capabilities {
        public const string RemoteLinuxCapability = "RemoteLinux";
    }
}
