/*
 * Helpers over string, StringBuilder and StringSegment: repeated removal of whole substrings from
 * either end, ordinal and ignore-case comparisons that return false instead of throwing on null,
 * splitting with trimming, mapping a StringComparison to a comparer, and creating and scanning
 * segments. TrimStart and TrimEnd pass a StringBuilder predicate into TrimImpl, which loops until
 * no candidate matches. Those predicates rest on EqualsAt, which compares characters ordinally.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Primitives;
using Jalvara;
using Enumerable = System.Linq.Enumerable;

namespace System;

partial class Extensions
{
    /// <summary>
    /// Removes one matching candidate per pass and then restarts from the first candidate, so
    /// trimString is always tried before the extras. Example: TrimEnd("xabb", "ab", "b") removes
    /// "b" to give "xab", then "ab" to give "x", then stops.
    /// </summary>
    private static string TrimImpl(this string str, bool end, Func<StringBuilder, string, bool> func, string trimString, string[] additionalStrs)
    {
        Guard.NotNull(str);
        Guard.NotNull(trimString);
        List<string>? list;
        StringBuilder? sb;
        // An empty trimString returns here, and empty extras are filtered out below. An empty candidate
        // would always match and the loop would never end.
        if (str.Length == 0 || trimString.Length == 0)
        {
            return str;
        }

        list = new List<string>(
            Enumerable.Concat([trimString], additionalStrs.Where(x => !string.IsNullOrEmpty(x)))
        );
        sb = new StringBuilder(str);

        while (true)
        {
            bool removed = false;
            foreach (var x in list)
            {
                if (func(sb, x))
                {
                    if (end)
                    {
                        // The predicate has already confirmed that x fits in the builder, so this
                        // start index is never negative.
                        var trimmedLen = checked(sb.Length - x.Length);
                        sb = sb.Remove(trimmedLen, x.Length);
                    }
                    else sb = sb.Remove(0, x.Length);
                    removed = true;
                    break;
                }
            }

            if (removed) continue;

            break;
        }

        return sb.ToString();
    }
    public static string TrimEnd(this string str, string trimString, params string[] additionalStrs)
        => TrimImpl(str, true, (sb, x) => sb.EndsWith(x), trimString, additionalStrs);

    public static string TrimStart(this string str, string trimString, params string[] additionalStrs)
        => TrimImpl(str, false, (sb, x) => sb.StartsWith(x), trimString, additionalStrs);

    /// <summary>
    /// Ordinal comparison of the builder's last characters with <paramref name="value"/>; false
    /// when <paramref name="value"/> is longer than the builder.
    /// </summary>
    public static bool EndsWith(this StringBuilder sb, string value)
        => value.Length <= sb.Length && sb.EqualsAt(sb.Length - value.Length, value);

    /// <summary>
    /// Ordinal comparison of the builder's first characters with value; false when value is longer
    /// than the builder.
    /// </summary>
    public static bool StartsWith(this StringBuilder sb, string value)
        => value.Length <= sb.Length && sb.EqualsAt(0, value);

    /// <summary>
    /// Compares character by character from index, so callers must first check that index +
    /// value.Length lies within the builder. An empty value matches at any index.
    /// </summary>
    private static bool EqualsAt(this StringBuilder sb, int index, string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            if (sb[index + i] != value[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when str contains ch or any of the extra characters; an empty string gives false.
    /// </summary>
    public static bool Contains(this string str, char ch, params char[] additionalCh)
    {
        System.Collections.Generic.IEnumerable<char> e = Enumerable.Concat([ch], additionalCh);
        return Enumerable.Any(str, x => Enumerable.Contains(e, x));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static void PadRight(this StringBuilder sb, int totalWidth, char paddingChar = ' ')
    {
        // Appends only the shortfall: a builder of length 3 padded to 8 gets five padding
        // characters. A builder already at or past totalWidth is left alone.
        var len = checked(totalWidth - sb.Length);
        if (len > 0)
            sb.Append(paddingChar, len);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("str")]
    public static string[] SplitTrimmed(this string str, char separator, StringSplitOptions stringSplitOptions = StringSplitOptions.RemoveEmptyEntries)
    {
        Guard.NotNull(str);

        // A string for which IsWhitespace is true yields an empty array without being split.
        if (str.IsWhitespace())
            return ArrayUtil.Empty<string>();

        // Entries are trimmed after splitting and blank ones are dropped, even when
        // StringSplitOptions.None is passed: " a , ,b " split on ',' gives ["a", "b"].
        return str.Split(new[] { separator }, stringSplitOptions)
                  .Select(x => x.Trim())
                  .Where(x => !x.IsEmpty())
                  .ToArray();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EqualsOrdI(this string str, string other)
    {
        // Because of these null checks, two null strings compare as unequal here and in the string
        // EqualsOrd.
        if (str is null || other is null) return false;
        return string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EqualsOrd(this StringSegment str, string other)
    {
        // An empty segment is never equal to anything, even to an empty string: "" against ""
        // returns false.
        if (str.Length == 0 || other is null) return false;
        return str.Equals(other, StringComparison.Ordinal);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EqualsOrd(this string str, string other)
    {
        if (str is null || other is null) return false;
        return string.CompareOrdinal(str, other) == 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool ContainsOI(this string str, string other)
    {
        if (str is null || other is null) return false;
        // The ignore-case search goes through the Contains overload of this class, which lowers
        // both strings before searching.
        return Contains(str, other, StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool ContainsO(this IEnumerable<string> str, string other)
    {
        if (str is null || other is null) return false;
        // Each element is compared ordinally through EqualsOrd, so null elements never match.
        return Enumerable.Any(str, x => x.EqualsOrd(other));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool ContainsO(this string str, string other)
    {
        if (str is null || other is null) return false;
        return Contains(str, other, StringComparison.Ordinal);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool StartsWithOI(this string str, string other)
    {
        if (str is null || other is null) return false;
        return str.StartsWith(other, StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool StartsWithO(this StringSegment str, string other)
    {
        // A default segment, whose HasValue is false, returns false.
        if (!str.HasValue || other is null) return false;
        return str.StartsWith(other, StringComparison.Ordinal);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EndsWith(this string str, char other)
    {
        if (str is null || str.Length == 0) return false;
        // Only the final character is compared; null or empty strings give false.
        return str[str.Length - 1] == other;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EndsWithO(this string str, string other)
    {
        if (str is null || other.IsMissing()) return false;
        return str.EndsWith(other, StringComparison.Ordinal);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool EndsWithOI(this string str, string other)
    {
        if (str is null || other.IsMissing()) return false;
        return str.EndsWith(other, StringComparison.OrdinalIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool StartsWithO(this string str, string other)
    {
        if (str is null || other is null) return false;
        return str.StartsWith(other, StringComparison.Ordinal);
    }

    /// <summary>
    /// Maps each of the six named StringComparison values to the StringComparer with the same
    /// rules, for use as a dictionary or set comparer.
    /// </summary>
    public static IEqualityComparer<string> ToComparer(this StringComparison comparison)
    {
        // Any value not listed here throws.
        return comparison switch
        {
            StringComparison.Ordinal => StringComparer.Ordinal,
            StringComparison.OrdinalIgnoreCase => StringComparer.OrdinalIgnoreCase,
            StringComparison.CurrentCultureIgnoreCase => StringComparer.CurrentCultureIgnoreCase,
            StringComparison.CurrentCulture => StringComparer.CurrentCulture,
            StringComparison.InvariantCulture => StringComparer.InvariantCulture,
            StringComparison.InvariantCultureIgnoreCase => StringComparer.InvariantCultureIgnoreCase,
            _ => throw new ArgumentOutOfRangeException(nameof(comparison))
        };
    }
        
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static string ThrowIfNullOrEmpty(this string str, [CallerArgumentExpression("str")] string expr = default!)
    {
        // The thrown NullReferenceException carries the caller's argument expression, captured by
        // CallerArgumentExpression, as its message. An empty string throws just as null does. The
        // method returns str so the check can sit inside an expression.
        if (str.IsNullOrEmpty())
        {
            throw new NullReferenceException(expr);
        }
        Assumes.NotNull(str);
        return str;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static StringSegment AsSegment(this string str)
    {
        // Null and empty stay distinct: null gives a default segment with no value, while "" gives
        // StringSegment.Empty, which has a value and length 0.
        return str is not null? str == string.Empty? StringSegment.Empty : new StringSegment(str) : default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static StringSegment AsSegment(this string str, int index)
    {
        // Covers the string from index to its end: "hello" with index 2 gives "llo".
        return str is not null? new StringSegment(str, index, str.Length - index) : default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static StringSegment AsSegment(this string str, int index, int len)
    {
        return str is not null ? new StringSegment(str, index, len) : default;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool IsNullOrWhitespace(this StringSegment str)
    {
        // A default or empty segment counts as whitespace; otherwise every character must be
        // whitespace.
        if (StringSegment.IsNullOrEmpty(str)) return true;
        for (int i = 0; i < str.Length; i++)
        {
            if (!char.IsWhiteSpace(str[i])) return false;
        }
        return true;
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool Any(this StringSegment str, Func<char, bool> predicate)
    {
        Guard.NotNull(predicate);
        if (StringSegment.IsNullOrEmpty(str)) return false;
        for (int i = 0; i < str.Length; i++)
        {
            if (predicate(str[i])) return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static bool All(this StringSegment str, Func<char, bool> predicate)
    {
        Guard.NotNull(predicate);
        // Unlike Enumerable.All, this returns false for an empty or default segment.
        if (StringSegment.IsNullOrEmpty(str)) return false;
        for (int i = 0; i < str.Length; i++)
        {
            if (!predicate(str[i])) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static int IndexOf(this StringSegment segment, string str, int startat = 0)
    {
        // A naive search that returns the pattern's position in segment, or -1. str must not be
        // empty, since str[0] is read for each position scanned.
        var patternLength = str.Length;
        for (int i = startat; i < segment.Length; i++)
        {
            if (segment[i] == str[0])
            {
                int j = 1;
                // After a first-character match, i and j advance together while characters agree.
                // A full match returns the start, i - patternLength. Otherwise i is rewound by j,
                // so the loop's own i++ resumes one past the previous start. Example: "aab" with
                // "ab" fails at start 0, retries at 1, matches and returns 1.
                i++;
                for (; (i < segment.Length && j < patternLength) && segment[i] == str[j]; j++, i++)
                {
                }
                if (j == patternLength) return i - patternLength;
                i -= j;
            }
        }

        return -1;
    }
}
