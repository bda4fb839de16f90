/*
 * Tests for the Jalvara collection types and extension helpers: the observable queue's plain,
 * timed and async dequeues, small keyed and typed containers, array, memory and segment helpers,
 * sequence split and search, LINQ-style extensions, and dictionary, linked-list and comparer
 * utilities. Each test works on small literal inputs whose expected output can be traced by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.Collections;
using Xunit;

namespace Jalvara.Tests;

public class CollectionTests
{
    [Fact]
    public async Task ObservableQueue_DequeuesInOrder_TimesOutAndWaitsForLaterItems()
    {
        var queue = new ObservableQueue<int>();
        int available = 0;
        queue.ItemAvailable += (s, e) => available++;
        queue.Enqueue(1);
        queue.Enqueue(2);

        // Two enqueues raised ItemAvailable once; the second, made while an item was already
        // waiting, did not raise it.
        Assert.Equal(1, available);
        Assert.True(queue.TryDequeue(out var first));
        Assert.Equal(1, first);
        Assert.Equal(2, await queue.DequeueAsync(CancellationToken.None));
        // With a 100 ms timeout, an empty queue throws TimeoutException rather than returning
        // false.
        Assert.Throws<TimeoutException>(() => queue.TryDequeue(100, out _));

        // An infinite wait sleeps until an item comes, and a token can end it.
        var pending = queue.DequeueAsync(CancellationToken.None).AsTask();
        queue.Enqueue(3);
        Assert.Equal(3, await pending.WaitAsync(TimeSpan.FromSeconds(10)));
        // The token cancels after 200 ms. WaitAsync's 10 s bound throws TimeoutException, which is
        // not an OperationCanceledException, so a dequeue that ignored the token fails the test
        // instead of hanging.
        using var cts = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => queue.DequeueAsync(cts.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void SmallContainers_StoreLookUpAndEnumerate()
    {
        var values = new NameValueCollection<string, int>();
        values["a"] = 1;
        values.Set("a", 2);
        Assert.Equal(2, values["a"]);
        // A missing key reads as default(int) instead of throwing.
        Assert.Equal(0, values["missing"]);
        // Set replaced the value under "a" rather than adding a second entry, so enumeration
        // yields one value.
        Assert.Equal(new[] { 2 }, ((IEnumerable<int>)values).ToArray());

        var strings = new GenericCollection(typeof(string));
        strings.AddRange(new[] { "x", "y" });
        // Elements are checked against the type given at construction. ToArray returns a real
        // string[], so the cast below succeeds.
        Assert.Throws<InvalidCastException>(() => strings.Add(1));
        Assert.Equal(new[] { "x", "y" }, (string[])strings.ToArray());

        // Wraps one enumerator. The first enumeration consumes it, and asking for another throws.
        var once = new Jalvara.Collections.Enumerable<int>(new List<int> { 1, 2 }.GetEnumerator());
        Assert.Equal(new[] { 1, 2 }, once.ToArray());
        Assert.Throws<InvalidOperationException>(() => once.GetEnumerator());
    }

    [Fact]
    public void ArrayHelpers_RotateCopyPrependSliceAndFill()
    {
        var data = new[] { 1, 2, 3, 4, 5 };
        // Rotating left by 2 moves 1 and 2 to the end. Rotating right by 2 restores the order.
        data.Rotate(RotateDirection.Left, 2);
        Assert.Equal(new[] { 3, 4, 5, 1, 2 }, data);
        data.Rotate(RotateDirection.Right, 2);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, data);

        Assert.Equal(new[] { 2, 3 }, data.Copy(1, 2));
        // Prepend(2, 0) adds two zeros in front in a new array; data is left unchanged.
        Assert.Equal(new[] { 0, 0, 1, 2, 3, 4, 5 }, data.Prepend(2, 0));
        // A negative start counts from the end: -2 over five items starts at 4.
        Assert.Equal(new[] { 4, 5 }, data.SliceEx(-2).ToArray());
        Assert.Equal(new[] { 2, 3 }, Jalvara.Extensions.Subset(data, 1, 2));
        Assert.Equal(new[] { 7, 7 }, System.Extensions.Fill(new int[2], () => 7));
    }

    [Fact]
    public unsafe void CopyToMemory_WritesAtTheIndex_WithOrWithoutABackingArray()
    {
        var target = new int[4];
        // The index applies to the destination: both source items land in target[1] and target[2].
        new[] { 7, 8 }.CopyTo(new Memory<int>(target), 1, 2);
        Assert.Equal(new[] { 0, 7, 8, 0 }, target);

        // The memory from UnmanagedMemoryManager has no managed array behind it, which covers the
        // second case in the test's name.
        int* native = stackalloc int[4];
        using var manager = new UnmanagedMemoryManager<int>(native, 4);
        new[] { 7, 8 }.CopyTo(manager.Memory, 1, 2);
        Assert.Equal(new[] { 0, 7, 8, 0 }, new Span<int>(native, 4).ToArray());
    }

    [Fact]
    public void ArraySegment_ToArrayStaysInsideSegment_AndEndsWithComparesTheTail()
    {
        var segment = new ArraySegment<int>(Enumerable.Range(0, 10).ToArray(), 0, 5);
        // The segment covers 0..4 of a ten-item array. The result ends at 4, and nothing from the
        // array past the segment is included.
        Assert.Equal(new[] { 3, 4 }, segment.ToArray(3, 5));

        var items = new ArraySegment<int>(new[] { 9, 1, 2, 3 }, 1, 3);
        Assert.True(items.EndsWith(new[] { 2, 3 }));
        Assert.True(items.EndsWith(new[] { 1, 2, 3 }));
        // The segment is 1, 2, 3 (the 9 is outside it). 1, 2 appears in it but is not its tail.
        Assert.False(items.EndsWith(new[] { 1, 2 }));
        // The index is relative to the segment: 2, 3 sits at segment index 1, which is array index
        // 2.
        Assert.Equal(1, new ArraySegment<int>(new[] { 2, 3 }).FindIn(items));
    }

    [Fact]
    public void Split_CutsOnSeparator_AndSearchesReachTheEnd()
    {
        var pieces = Jalvara.Extensions.Split(new[] { 1, 0, 2, 3, 0, 4 }, new[] { 0 });
        // Separators are dropped, and each run between them becomes one piece.
        Assert.Equal(new[] { new[] { 1 }, new[] { 2, 3 }, new[] { 4 } }, pieces);

        // The pattern 1 occurs at 0 and at 2. The last occurrence is reported.
        Assert.Equal(2, Jalvara.Extensions.BinarySearchLast(new[] { 1, 2, 1 }, new[] { 1 }));
        // 2, 3 occurs at 1 and at 3. Starting the search at 2 skips the first match.
        Assert.Equal(3, Jalvara.Extensions.BinarySearch(new[] { 1, 2, 3, 2, 3 }, new[] { 2, 3 }, 2));
        Assert.Equal(-1, Jalvara.Extensions.BinarySearch(new int[0], new[] { 1 }, 0));
        Assert.Empty(Jalvara.Extensions.Split(new int[0], new[] { 0 }));
    }

    [Fact]
    public void LinqExtensions_ProductDistinctAndFriends()
    {
        // A zero factor gives 0. An empty sequence also gives 0, not 1.
        Assert.Equal(0, new[] { 2, 0, 3 }.Product());
        Assert.Equal(6, new[] { 2, 3 }.Product());
        Assert.Equal(0.0, new[] { 0.5, 0.0, 4.0 }.Product());
        Assert.Equal(0, new int[0].Product());

        // Keeps the first item of each class mod 3: 1, 2, then 3. 4 and 5 fall in the classes of 1
        // and 2.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 4, 5, 3 }.Distinct((x, y) => x % 3 == y % 3).ToArray());
        // 1 and 4 match mod 3. 2 matches nothing.
        Assert.Equal(new[] { 1 }, new[] { 1, 2 }.Intersect(new[] { 4 }, (x, y) => x % 3 == y % 3).ToArray());
        Assert.Single(new[] { "a", "A" }.HashSet((x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase)));
        // "c" shares its key 'c' with "cd", so it is dropped.
        Assert.Equal(new[] { "ab", "cd" }, new[] { "ab", "cd", "c" }.Distinct(x => x[0]).ToArray());

        Assert.Equal(0, new int[0].MaxOrDefault());
        Assert.Equal(2, new[] { 1, 2, 3 }.SelectSingleOrDefault(x => x == 2));
        // Two matches throw, where one match is returned and none gives the default.
        Assert.Throws<InvalidOperationException>(() => new[] { 1, 2 }.SelectSingleOrDefault(x => x > 0));
        Assert.True(new[] { "a", "b", "a" }.HasDuplicate(x => x));
        Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 3, 4, 5 }.TakeExceptLast(2).ToArray());
        var seen = new List<int>();
        new[] { 1, 2 }.ForEach(seen.Add);
        Assert.Equal(new[] { 1, 2 }, seen);
    }

    [Fact]
    public void CollectionHelpers_LinkedListAndDictionaries()
    {
        ICollection<int> set = new SortedSet<int>();
        set.AddRange(3, 1);
        Assert.Equal(new[] { 1, 3 }, set);

        var list = new LinkedList<int>(new[] { 1, 2, 1, 3 });
        // From the first node (1), FindNext reaches the next node holding 1, the third. Its
        // Previous holds 2.
        Assert.Equal(2, list.First!.FindNext()!.Previous!.Value);
        list.Replace(1, 9);
        Assert.Equal(new[] { 9, 2, 9, 3 }, list.GetNodes().Select(n => n.Value));

        var dict = new Dictionary<string, int> { ["a"] = 1 };
        // By default the incoming value overwrites: "a" becomes 2 and "b" is added. With
        // allowOverride false, the existing key "b" throws.
        dict.Merge(new Dictionary<string, int> { ["a"] = 2, ["b"] = 3 });
        Assert.Equal(2, dict["a"]);
        Assert.Throws<ArgumentException>(() => dict.Merge(new Dictionary<string, int> { ["b"] = 4 }, allowOverride: false));
        // Inverse maps values back to keys, so 3 gives "b".
        Assert.Equal("b", dict.Inverse()[3]);
    }

    [Fact]
    public void Comparers_HashCombineAndReverseOrder()
    {
        Assert.NotEqual(Hash.Combine(1, "a"), Hash.Combine(1, "b"));

        var sorted = new[] { 2, 3, 1 }.OrderBy(x => x, new ReverseComparer<int>()).ToArray();
        Assert.Equal(new[] { 3, 2, 1 }, sorted);
    }
}
