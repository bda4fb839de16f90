/*
 * Tells a process's regular output apart from its error output.
 */
namespace Jalvara.Diagnostics;

public enum ProcessOutputKind
{
    Outputs,
    Errors,
}
