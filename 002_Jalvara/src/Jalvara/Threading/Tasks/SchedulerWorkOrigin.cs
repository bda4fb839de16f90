/*
 * Labels where a piece of scheduler work came from, with Unknown as the zero default.
 */
namespace Jalvara.Threading.Tasks;

public enum SchedulerWorkOrigin
{
    Unknown = 0,
    Cancelled,
    Timeout,
    BoundlessWorkItem,
    BoundedWorkItem,
    Shutdown,
    Parameter,
}
