namespace Jalvara.Collections
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Keys are held weakly and a value lives as long as its key; an entry whose key was collected
    /// is gone.
    /// </summary>
    public sealed class WeakDictionary<TKey, TValue> where TKey : class where TValue : class
    {
        private readonly ConditionalWeakTable<TKey, TValue> table = new ConditionalWeakTable<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value) => table.TryGetValue(key, out value);

        public void Add(TKey key, TValue value) => table.Add(key, value);
    }
}
