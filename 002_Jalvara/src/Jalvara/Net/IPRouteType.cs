namespace Jalvara.Net;

/// <summary>
/// Values start at one, so zero, the default, matches no named member.
/// </summary>
public enum IPRouteType : int
{
    Other = 1,
    Invalid = 2,
    /// <summary>
    /// Directly connected
    /// </summary>
    Direct = 3,
    Indirect = 4,
}
