/*
 * Wraps a Dictionary to offer read-only dictionary lookups plus an indexer setter and Set.
 * Enumerating it as IEnumerable<TValue> or non-generically yields the values; only the explicit
 * IEnumerable<KeyValuePair> implementation yields the pairs.
 */
namespace Jalvara.Collections
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;

    public class NameValueCollection<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>, IEnumerable<TValue>
    {
        /// <summary>
        /// Unlike Dictionary's indexer, reading a missing key returns default(TValue) instead of
        /// throwing, and writing adds or overwrites.
        /// </summary>
        public TValue this[TKey key]
        {
            [DebuggerStepThrough]
            get => Get(key);
            set => Set(key, value);
        }

        public IEnumerable<TKey> Keys
        {
            [DebuggerStepThrough]
            get => inner.Keys;
        }

        public IEnumerable<TValue> Values
        {
            [DebuggerStepThrough]
            get => inner.Values;
        }

        public int Count
        {
            [DebuggerStepThrough]
            get => inner.Count;
        }

        private readonly Dictionary<TKey, TValue> inner = new Dictionary<TKey, TValue>();

        public bool ContainsKey(TKey key) => inner.ContainsKey(key);

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => ((IEnumerable<KeyValuePair<TKey, TValue>>)inner).GetEnumerator();

        public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);

        IEnumerator IEnumerable.GetEnumerator() => inner.Values.GetEnumerator();
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => inner.Values.GetEnumerator();


        public void Set(TKey key, TValue value) => inner[key] = value;

        /// <summary>
        /// A missing key and a stored default look alike here, e.g. both give null for a string
        /// TValue; use TryGetValue or ContainsKey to tell them apart.
        /// </summary>
        public TValue Get(TKey key)
        {
            if (!inner.TryGetValue(key, out var value)) return default;
            return value;
        }
    }
}
