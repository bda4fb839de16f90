/*
 * Carries one value, set at construction and read-only afterward, as the payload of an event.
 */
using System;

namespace System
{
    public sealed class ValueEventArgs<TValue>: EventArgs
    {
        public ValueEventArgs(TValue value)
        {
            Value = value;
        }

        public TValue Value { get; }
    }
}
