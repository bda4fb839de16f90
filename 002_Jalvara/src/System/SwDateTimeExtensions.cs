/*
 * Adds nanoseconds as 100 ns ticks, truncated toward zero, so 250 ns adds 2 ticks; values outside
 * the long range throw OverflowException.
 */
namespace System
{
    public static class SwDateTimeExtensions
    {
        public static DateTime AddNanoseconds(this DateTime dateTime, double nanoseconds)
        {
            return dateTime.AddTicks(checked((long)(nanoseconds / 100.0)));
        }
    }
}
