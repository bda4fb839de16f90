/*
 * Bit flags for scheduling options: None is zero, and the other values combine by bitwise OR.
 */
using System;

namespace Jalvara.Threading.Tasks;

[Flags]
public enum TaskScheduleFlag : int
{
    None = 0,
    RequiredUnboundContext = 1,
}
