using System;
using System.Collections.Generic;

namespace Jalvara
{
    internal class LambdaEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> comparer;
        private readonly Func<T, int>? getHashCode;

        public LambdaEqualityComparer(Func<T, T, bool> comparer, Func<T, int>? getHashCode = null)
        {
            this.comparer = comparer;
            this.getHashCode = getHashCode;
        }

        public bool Equals(T? x, T? y) => comparer(x!, y!);

        /// <summary>
        /// Without a hash function every item hashes to 0, so the comparer alone decides equality.
        /// </summary>
        public int GetHashCode(T obj) => getHashCode?.Invoke(obj) ?? 0;

        public HashSet<T> CreateHashSet() => new HashSet<T>(this);
    }
}
