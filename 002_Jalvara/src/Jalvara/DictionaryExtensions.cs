using System.Collections.Generic;

namespace Jalvara
{
    /// <summary>
    /// dict.Merge(dictionary2, allowOverride:false);
    /// </summary>
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// With allowOverride false, a key already present makes Add throw, and the pairs copied
        /// before it stay in destination.
        /// </summary>
        public static void Merge<TKey, TValue>(
            this IDictionary<TKey, TValue> destination,
           IReadOnlyDictionary<TKey, TValue> source, bool allowOverride = true)
        {
            foreach (var kv in source)
            {
                if (allowOverride)
                    destination[kv.Key] = kv.Value;
                else
                    destination.Add(kv.Key, kv.Value);
            }
        }


        /// <summary>
        /// Values become keys, so two equal values or a null value make Add throw.
        /// </summary>
        public static Dictionary<TValue, TKey> Inverse<TKey, TValue>(this IDictionary<TKey, TValue> dict)
        {
            var inv = new Dictionary<TValue, TKey>();
            foreach (var pair in dict)
                inv.Add(pair.Value, pair.Key);
            return inv;
        }

    }



}
