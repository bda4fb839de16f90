namespace Jalvara.Threading.Tasks;

/// <summary>
/// No explicit values, so AvailabilityTimeout is zero and the default of an unset field.
/// </summary>
public enum ThreadCreationReason
{
    /// <summary>
    /// Lacked work execution slot(s).
    /// </summary>
    AvailabilityTimeout,
    /// <summary>
    /// Required to fulfill the maximum amount of backlogged work.
    /// </summary>
    SafeWorkerCount,
    /// <summary>
    /// Scheduled an unbounded work item
    /// </summary>
    UnboundSchedule,
    /// <summary>
    /// Responded to a demand for a bounded-process execution
    /// </summary>
    BoundSchedule,
    /// <summary>
    /// Responded to a demand for an unbounded work process.
    /// </summary>
    UnboundRequest,
}
