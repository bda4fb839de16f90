/*
 * Orders values in descending order by calling y.CompareTo(x), the reverse of the natural order.
 */
using System;
using System.Collections.Generic;

namespace Jalvara
{
    public sealed class ReverseComparer<T> : IComparer<T>
        where T : IComparable
    {
        public int Compare(T x, T y)
        {
            return y.CompareTo(x);
        }
    }
}
