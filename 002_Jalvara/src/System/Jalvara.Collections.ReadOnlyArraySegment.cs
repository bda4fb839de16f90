/*
 * Describes a read-only window of Count items that starts at Offset within Array.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace System
{
    public struct ReadOnlyArraySegment<T>
    {
        public IReadOnlyCollection<T> Array { get; }
        public int                    Count { get; }
        public int                    Offset { get; }
    } 
}
