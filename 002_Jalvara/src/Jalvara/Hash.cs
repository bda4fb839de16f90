/*
 * Combines the hash codes of two, three or four values, mixing in the hash codes of their static
 * types. Each value's hash is taken as an unsigned number, with null counting as 0, and the value
 * hashes are summed. The sum of the type hashes is then XORed with that value sum. Since both
 * sides are plain sums, swapping two values of the same type gives the same result.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    /// <summary>
    /// A utility class that provides methods to produce hashcodes
    /// </summary>
    public struct Hash
    {
        /// <summary>
        /// Combines the hashcodes of the specified <paramref name="value1"/> and <paramref name="value2"/>
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static int Combine<T1, T2>(T1? value1, T2? value2)
        {
            // Null becomes 0, and the cast keeps the bits of negative hash codes as large unsigned
            // values.
            uint hash1 = (uint)(value1?.GetHashCode() ?? 0);
            uint hash2 = (uint)(value2?.GetHashCode() ?? 0);

            // The generic type arguments are used, not the runtime types of the values.
            int typeHash1 = typeof(T1).GetHashCode();
            int typeHash2 = typeof(T2).GetHashCode();
            
            // Addition binds tighter than XOR, so this is (typeHash1 + typeHash2) ^ (hash1 +
            // hash2); the mixed int and uint operands are widened to long and the result is
            // truncated back to int. For value hashes 1 and 2 the right side is 3, the same as for
            // 2 and 1.
            return (int)(typeHash1 + typeHash2 ^ (hash1 + hash2));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static int Combine<T1, T2, T3>(T1? value1, T2? value2, T3? value3)
        {
            uint hash1 = (uint)(value1?.GetHashCode() ?? 0);
            uint hash2 = (uint)(value2?.GetHashCode() ?? 0);
            uint hash3 = (uint)(value3?.GetHashCode() ?? 0);

            int typeHash1 = typeof(T1).GetHashCode();
            int typeHash2 = typeof(T2).GetHashCode();
            int typeHash3 = typeof(T3).GetHashCode();

            // Same formula over three values; the sums wrap in the default unchecked context.
            return (int)(typeHash1 + typeHash2 + typeHash3 ^ (hash1 + hash2 + hash3));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static int Combine<T1, T2, T3, T4>(T1? value1, T2? value2, T3? value3, T4? value4)
        {
            uint hash1 = (uint)(value1?.GetHashCode() ?? 0);
            uint hash2 = (uint)(value2?.GetHashCode() ?? 0);
            uint hash3 = (uint)(value3?.GetHashCode() ?? 0);
            uint hash4 = (uint)(value4?.GetHashCode() ?? 0);

            int typeHash1 = typeof(T1).GetHashCode();
            int typeHash2 = typeof(T2).GetHashCode();
            int typeHash3 = typeof(T3).GetHashCode();
            int typeHash4 = typeof(T4).GetHashCode();

            // Same formula over four values; reordering values of the same type leaves the result
            // unchanged.
            return (int)(typeHash1 + typeHash2 + typeHash3 + typeHash4 ^ (hash1 + hash2 + hash3 + hash4));
        }
    }
}
