/*
 * Declares an internal check for whether the platform is Win32.
 */
namespace Jalvara;

interface IPlatformAbstraction
{
    bool IsWin32 { get; }
}
