/*
 * Chooses a bottom-up or top-down hierarchy order, with None as zero.
 */
namespace System.Reflection;

public enum HierarchyOrder
{
    None = 0,
    BottomUp = 1,
    TopDown = 2,
}
