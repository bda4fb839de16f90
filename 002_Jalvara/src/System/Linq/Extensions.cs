/*
 * Provides LINQ-style helpers over sequences. They read member names from expression trees and
 * build distinct, intersect, hash and sorted sets with lambda-defined equality. They also run
 * single-match lookups that throw InvalidOperationException with a caller-built message, compute
 * min, max and product aggregates, and search for indexes. Equality-based helpers wrap a predicate
 * or projection in LambdaEqualityComparer and pass it to the standard LINQ or collection types.
 * Several helpers walk their source twice, once for Any or Count and again for the result. Index
 * searches count from zero under checked arithmetic and return -1 when nothing matches.
 */
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Jalvara;

namespace System.Linq
{
    public static class Extensions
    {
        /// <summary>
        /// Returns null when the lambda body is not a plain member access, including a boxed
        /// value-type member such as x =&gt; (object)x.Id, whose body is a Convert node;
        /// GetMemberName unwraps that case.
        /// </summary>
        public static MemberInfo GetMemberInfos<T, TProperty>(this System.Linq.Expressions.Expression<Func<T, TProperty>> expression)
        {
            return (expression.Body as System.Linq.Expressions.MemberExpression)?.Member;
        }

        /// <summary>
        /// For a chain such as x =&gt; x.A.B the outermost member, "B", is returned.
        /// </summary>
        public static string GetMemberName<T, TProperty>(this System.Linq.Expressions.Expression<Func<T, TProperty>> expression)
        {
            var memberExpression = expression.Body as System.Linq.Expressions.MemberExpression;

            if (memberExpression == null)
            {
                var unaryExpression = expression.Body as System.Linq.Expressions.UnaryExpression;
                // A Convert node wraps the member when a value-type property is returned as
                // object, e.g. Expression<Func<T, object>> x => x.Age; unwrapping it still yields
                // "Age". Any other body shape gives null.
                if (unaryExpression != null && unaryExpression.NodeType == System.Linq.Expressions.ExpressionType.Convert)
                {
                    memberExpression = unaryExpression.Operand as System.Linq.Expressions.MemberExpression;
                }
                else
                {
                    memberExpression = null;
                }

                if (memberExpression == null)
                {
                    return null;
                }
            }

            return memberExpression.Member.Name;
        }

        /// <summary>
        /// The comparison expression is compiled to a delegate on every call, which costs far more
        /// than running it.
        /// </summary>
        public static IEnumerable<T> Distinct<T>(this IEnumerable<T> enumerable, System.Linq.Expressions.Expression<Func<T, T, bool>> expression)
        {
            return enumerable.Distinct(new LambdaEqualityComparer<T>(expression.Compile(), null));
        }

        /// <summary>
        /// Two elements are equal when their projected values are equal under the default comparer.
        /// The hash is taken from the projected value, with 0 for null, so equal projections always
        /// hash alike. The projection may run several times per element.
        /// </summary>
        public static IEnumerable<TEntity> Distinct<TEntity, TProperty>(
            this IEnumerable<TEntity> enumerable,
            Func<TEntity, TProperty> expression)
        {
            return enumerable.Distinct(new LambdaEqualityComparer<TEntity>(
                (x, y) => EqualityComparer<TProperty>.Default.Equals(expression(x), expression(y)),
                (x) => expression(x) == null ? default(int) : expression(x).GetHashCode()));
        }

        /// <summary>
        /// Walks the whole source and collects every match before deciding. More than one match
        /// throws with the message built from the matches. Zero matches fall through to
        /// List.Single, which throws its own InvalidOperationException. Exactly one match is
        /// returned.
        /// </summary>
        public static T Single<T>(this IEnumerable<T> ts, Func<T, bool> predicate, Func<IEnumerable<T>, string> duplicates)
        {
            var list = new List<T>();
            foreach (var item in ts)
            {
                if (predicate.Invoke(item))
                    list.Add(item);
            }

            if (list.Count > 1)
            {
                var duplicateMsg = duplicates(list);
                throw new InvalidOperationException(duplicateMsg);
            }

            return list.Single();
        }

        /// <summary>
        /// The message delegate returns null, so a duplicate match throws InvalidOperationException
        /// without a custom message.
        /// </summary>
        public static T SelectSingleOrDefault<T>(
            this IEnumerable<T> items,
            Func<T, bool> predicate)
            => items.SelectSingleOrDefault(predicate, (x) => default(string));

        /// <summary>
        /// Unlike Single above, an empty filter result returns default(T); only two or more matches
        /// throw. The matches are copied to an array so that the count check and the message
        /// delegate both see the same items.
        /// </summary>
        public static T SelectSingleOrDefault<T>(
            this IEnumerable<T> items,
            Func<T, bool> func,
            Func<IEnumerable<T>, string> errorMessage)
        {
            var filteredItems = items.Where(func).ToArray();
            if (filteredItems.Length > 1)
            {
                var message = errorMessage(filteredItems);
                throw new InvalidOperationException(message);
            }
            return filteredItems.FirstOrDefault();
        }

        /// <summary>
        /// Applies the same rule to the whole sequence with no filter: empty gives default(T), one
        /// element is returned, and more than one throws.
        /// </summary>
        public static T SelectSingleOrDefault<T>(
            this IEnumerable<T> items,
            Func<IEnumerable<T>, string> errorMessage)
        {
            var avail = items.ToArray();
            if (avail.Length > 1)
            {
                var message = errorMessage(avail);
                throw new InvalidOperationException(message);
            }
            return avail.FirstOrDefault();
        }

        public static async Task<List<T>> ToList<T>(this Task<IEnumerable<T>> task)
        {
            var result = await task;
            return result.ToList();
        }

        /// <summary>
        /// Delegates with CancellationToken.None and awaits the task before copying the array into
        /// a new List.
        /// </summary>
        public static Task<List<T>> ToList<T>(this Task<T[]> task)
            => ToList(task, System.Threading.CancellationToken.None);

        public static async Task<List<T>> ToList<T>(this Task<T[]> task, System.Threading.CancellationToken cancellationToken)
        {
            var result = await task;
            return result.ToList();
        }

        /// <summary>
        /// Follows LINQ Intersect, yielding the distinct elements of items that also appear in
        /// others under the lambda equality.
        /// </summary>
        public static IEnumerable<T> Intersect<T>(this IEnumerable<T> items, IEnumerable<T> others, Func<T, T, bool> func)
        {
            return items.Intersect(others, new LambdaEqualityComparer<T>(func, null));
        }

        /// <summary>
        /// Stops at the first element the predicate accepts, because Any short-circuits.
        /// </summary>
        public static bool Contains<TEntity>(this IEnumerable<TEntity> items, Func<TEntity, bool> predicate)
        {
            return items.Any(x => predicate.Invoke(x));
        }

        public static HashSet<T> HashSet<T>(this IEnumerable<T> items, Func<T, T, bool> equalityComparer)
        {
            return new HashSet<T>(items, new LambdaEqualityComparer<T>(equalityComparer, null));
        }

        /// <summary>
        /// An empty sequence returns default(TProperty), such as 0 or null, where Max would throw
        /// for a non-nullable value type. The sequence is enumerated once by Any and again by Max.
        /// </summary>
        public static TProperty MaxOrDefault<T, TProperty>(
            this IEnumerable<T> sequence,
            Func<T, TProperty> func)
        {
            Guard.NotNull(sequence, nameof(sequence));
            return sequence.Any() == false
                ? default(TProperty) : sequence.Max(func);
        }

        public static TProperty MinOrDefault<T, TProperty>(
            this IEnumerable<T> sequence,
            Func<T, TProperty> func)
        {
            Guard.NotNull(sequence, nameof(sequence));
            return sequence.Any() == false
                ? default(TProperty) : sequence.Min(func);
        }

        public static T MinOrDefault<T>(
            this IEnumerable<T> sequence)
        {
            Guard.NotNull(sequence, nameof(sequence));
            return sequence.Any() == false
                ? default(T) : sequence.Min();
        }

        public static T MaxOrDefault<T>(
            this IEnumerable<T> sequence)
        {
            Guard.NotNull(sequence, nameof(sequence));
            return sequence.Any() == false
                ? default(T) : sequence.Max();
        }

        /// <summary>
        /// groups is a lazy query: Any evaluates it once here, and each later enumeration by the
        /// caller regroups the source. Example: keys a, b, a give one group for a with two
        /// elements, and the method returns true.
        /// </summary>
        public static bool HasDuplicate<TElement, TProperty>(
            this IEnumerable<TElement> elements,
            Func<TElement, TProperty> accessor,
            out IEnumerable<IGrouping<TProperty, TElement>> groups)
        {
            return elements.HasDuplicate(accessor, EqualityComparer<TProperty>.Default, out groups);
        }

        public static bool HasDuplicate<TElement, TProperty>(
            this IEnumerable<TElement> elements,
            Func<TElement, TProperty> accessor,
            IEqualityComparer<TProperty> comparer,
            out IEnumerable<IGrouping<TProperty, TElement>> groups)
        {
            groups = elements.GroupBy(accessor, comparer)
                             .Where(x => x.Count() > 1);

            return groups.Any();
        }

        public static bool HasDuplicate<TElement, TProperty>(
            this IEnumerable<TElement> elements,
            Func<TElement, TProperty> accessor,
            IEqualityComparer<TProperty> comparer)
        {
            return elements.HasDuplicate(accessor, comparer, out var _);
        }

        public static bool HasDuplicate<TElement, TProperty>(
            this IEnumerable<TElement> elements,
            Func<TElement, TProperty> accessor)
        {
            return elements.HasDuplicate(accessor, EqualityComparer<TProperty>.Default, out var _);
        }

        public static HashSet<T> ToHashSet<T>(
            this IEnumerable<T> enumerables,
            IEqualityComparer<T> equalityComparer)
        {
            return new HashSet<T>(enumerables, equalityComparer);
        }

        public static HashSet<T> ToHashSet<T>(
            this IEnumerable<T> enumerables)
        {
            return new HashSet<T>(enumerables);
        }

        /// <summary>
        /// Counts the source, then yields indices below total − count. Example: five items with
        /// count 2 give takeCount 3, so items 0–2 are returned. A count larger than total makes
        /// takeCount negative and yields nothing. A negative count yields every item.
        /// </summary>
        public static IEnumerable<T> TakeExceptLast<T>(
            this IEnumerable<T> enumerable,
            int count)
        {
            var total = enumerable.Count();
            var takeCount = checked(total - count);
            return enumerable.TakeWhile((x, index) => index < takeCount);
        }

        /// <summary>
        /// Skips indices below total − count. Example: five items with count 2 skip 0–2 and yield
        /// items 3 and 4. A count at or above total yields every item. SkipWhile stops testing once
        /// the predicate is false, and the index only grows, so one boundary check is enough.
        /// </summary>
        public static IEnumerable<T> TakeLast<T>(
            this IEnumerable<T> enumerable,
            int count)
        {
            var total = enumerable.Count();
            return enumerable.SkipWhile((x, idx) =>
                   idx < checked(total - count));
        }

        /// <summary>
        /// The set keeps a single element for each group the comparer considers equal, ordered by
        /// that comparer.
        /// </summary>
        public static SortedSet<T> ToSortedSet<T>(
            this IEnumerable<T> items,
            IComparer<T> comparer)
        {
            var set = new SortedSet<T>(comparer);
            set.AddRange(items);
            return set;
        }

        public static HashSet<T> ToHashSet<T, TProperty>(
            this IEnumerable<T> enumerables, Func<T, TProperty> property)
            => enumerables.ToHashSet(property, EqualityComparer<TProperty>.Default);

        /// <summary>
        /// Equality compares the projected property with the supplied comparer. Example: people
        /// projected by Name leave at most one person per distinct name in the set.
        /// </summary>
        public static HashSet<T> ToHashSet<T, TProperty>(
            this IEnumerable<T> enumerables,
            Func<T, TProperty> property,
            IEqualityComparer<TProperty> comparer)
        {
            var equalityComparer = new LambdaEqualityComparer<T>((x, y) =>
                comparer.Equals(
                    property(x),
                property(y)), null);

            var set = new HashSet<T>(equalityComparer);
            set.AddRange(enumerables);
            return set;
        }

        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
            => IndexOf(items, predicate, out var _);

        /// <summary>
        /// idx starts at -1 and is incremented before the test, so the first element has index 0.
        /// The scan stops at the first match. With no match, the method returns -1 and item is left
        /// at default(T).
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate, out T item)
        {
            var idx = -1;
            var result = -1;
            item = default(T);
            foreach (var itm in items)
            {
                idx = checked(idx + 1);
                if (predicate(itm))
                {
                    result = idx;
                    item = itm;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// string.Join treats null elements as empty strings.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string Join(this IEnumerable<string> items, string separator)
        {
            return string.Join(separator, items);
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string Join(this IEnumerable<string> items, char separator)
        {
            return string.Join(separator.ToString(), items);
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static string Join(this IEnumerable<string> items)
        {
            return string.Join(string.Empty, items);
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// prod starts at 0 and becomes 1 only on the first element, so an empty sequence returns
        /// 0, not 1. Example: 2, 3, 4 gives 1·2 = 2, then 6, then 24. A product beyond the int
        /// range throws OverflowException.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int Product<T>(this IEnumerable<T> items, Func<T, int> func)
        {
            int prod = 0;
            bool first = true;
            foreach (var item in items)
            {
                prod = first ? 1 : prod; // set first elem as 1.
                first = false;
                prod = checked(prod * func(item));
            }
            return prod;
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int Product(this IEnumerable<int> items)
        {
            int prod = 0;
            bool first = true;
            foreach (var item in items)
            {
                prod = first ? 1 : prod;
                first = false;
                prod = checked(prod * item);
            }
            return prod;
        }

        /// <summary>
        /// Follows the same empty-gives-0 rule as the int version, but double multiplication is
        /// unchecked, so overflow becomes infinity instead of throwing.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static double Product<T>(this IEnumerable<T> items, Func<T, double> func)
        {
            double prod = 0;
            bool first = true;
            foreach (var item in items)
            {
                prod = first ? 1 : prod;
                first = false;
                prod *= func(item);
            }
            return prod;
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static double Product(this IEnumerable<double> items)
        {
            double prod = 0;
            bool first = true;
            foreach (var item in items)
            {
                prod = first ? 1 : prod;
                first = false;
                prod *= item;
            }

            return prod;
        }

        public static int IndexOf<T>(this IEnumerable<T> elements, T item)
            => elements.IndexOf(item, EqualityComparer<T>.Default);

        /// <summary>
        /// Returns the zero-based position of the first element equal to item, stopping there; -1
        /// if none is equal.
        /// </summary>
        public static int IndexOf<T>(
            this IEnumerable<T> elements,
            T item,
            IEqualityComparer<T> comparer)
        {
            Guard.NotNull(comparer, nameof(comparer));

            var index = 0;
            foreach (var obj in elements)
            {
                if (comparer.Equals(obj, item))
                    return index;

                index = checked(index + 1);
            }

            return -1;
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int LastIndexOf<T>(this IEnumerable<T> elements, T item)
            => elements.LastIndexOf(item, EqualityComparer<T>.Default);

        /// <summary>
        /// The predicate captures comparer and item, so it is built before the guard without
        /// calling the comparer yet.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int LastIndexOf<T>(
            this IEnumerable<T> elements,
            T item,
            IEqualityComparer<T> comparer)
        {
            Func<T, bool> predicate = (obj) => comparer.Equals(obj, item);
            Guard.NotNull(comparer, nameof(comparer));
            return elements.LastIndexOf(predicate);
        }

        /// <summary>
        /// Always scans the whole sequence and keeps the index of the latest match. Example:
        /// searching a in a, b, a records 0 and then 2, and returns 2.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int LastIndexOf<T>(
            this IEnumerable<T> elements,
            Func<T, bool> predicate)
        {
            Guard.NotNull(predicate, nameof(predicate));

            var lastIndex = -1;
            var itemIndex = 0;
            foreach (var obj in elements)
            {
                lastIndex = predicate(obj) ? itemIndex : lastIndex;
                itemIndex = checked(itemIndex + 1);
            }

            return lastIndex;
        }

        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<T> AsEnumerable<T>(this System.Collections.Generic.IEnumerator<T> enumerator)
            => new Jalvara.Collections.Enumerable<T>(enumerator);

        /// <summary>
        /// Wraps the enumerator in the library's Enumerable&lt;T&gt; and copies what it yields with
        /// LINQ ToArray.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static T[] ToArray<T>(this IEnumerator<T> enumerator) 
            => new Jalvara.Collections.Enumerable<T>(enumerator).ToArray();

    }
}
