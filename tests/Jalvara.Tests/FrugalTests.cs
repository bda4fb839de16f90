/*
 * Tests for the frugal lists and maps, which move from small fixed stores (one, three or six
 * items) to an array as they grow. Each store keeps order, searches only its used slots and hands
 * entries over when it is replaced.
 */
using System;
using Jalvara.Collections.Frugals;
using Xunit;

namespace Jalvara.Tests;

public class FrugalTests
{
    [Fact]
    public void FrugalStructList_GrowsThroughEveryStore_KeepsOrder()
    {
        var list = new FrugalStructList<int>();
        // Capacity steps 1, 3, 6 through the fixed stores. The array then starts at 9 and doubles
        // to 18 on the tenth add.
        int[] capacities = [1, 3, 3, 6, 6, 6, 9, 9, 9, 18];
        for (var i = 0; i < 10; i++)
        {
            list.Add(i);
            Assert.Equal(capacities[i], list.Capacity);
        }

        // Remove takes out the value 5. RemoveAt takes out index 0, which holds 0.
        list.Remove(5);
        list.RemoveAt(0);

        Assert.Equal(8, list.Count);
        Assert.Equal([1, 2, 3, 4, 6, 7, 8, 9], new[] { list[0], list[1], list[2], list[3], list[4], list[5], list[6], list[7] });
    }

    [Theory]
    [InlineData(FrugalListStoreState.SingleItemList)]
    [InlineData(FrugalListStoreState.ThreeItemList)]
    [InlineData(FrugalListStoreState.SixItemList)]
    [InlineData(FrugalListStoreState.Array)]
    public void ListStore_IndexOf_FirstMatchBelowCount(FrugalListStoreState state)
    {
        // NewStore returns an empty store of the given kind.
        var store = FrugalListBase<int>.NewStore(state);
        store.Add(5);
        Assert.Equal(0, store.IndexOf(5));
        // The free slots hold default(int) and must not match.
        Assert.Equal(-1, store.IndexOf(0));

        // The single-item store cannot hold more, so the duplicate case runs only on the larger
        // ones.
        if (store.Capacity > 1)
        {
            store.Add(7);
            store.Add(7);
            // With two 7s, the first index is returned.
            Assert.Equal(1, store.IndexOf(7));
        }
    }

    [Fact]
    public void FrugalMap_AddLookupAndOverwrite_AcrossSingleAndThreeStores()
    {
        object k1 = new(), k2 = new(), k3 = new();
        var map = new FrugalMap<object, string>();

        map.Add(k1, "a");
        Assert.Equal("a", map[k1]);

        map[k1] = "b";
        map[k2] = "c";
        // The third key pushes the map beyond a single-entry store.
        map[k3] = "d";

        Assert.Equal("b", map[k1]);
        Assert.Equal("c", map[k2]);
        Assert.Equal("d", map[k3]);
        // A missing key throws ArgumentOutOfRangeException rather than KeyNotFoundException.
        Assert.Throws<ArgumentOutOfRangeException>(() => map[new object()]);
    }

    [Fact]
    public void MapStores_RemoveEntry_KeepsTheOthers_AndCountFollows()
    {
        object k1 = new(), k2 = new(), k3 = new();
        var three = new ThreeObjectMap<object, int>();
        three.InsertEntry(k1, 1);
        three.InsertEntry(k2, 2);
        three.InsertEntry(k3, 3);

        // The middle entry is removed. The entries after it stay reachable with their values.
        three.RemoveEntry(k2);

        Assert.Equal(2, three.Count);
        Assert.False(three.Search(k2, out _));
        Assert.True(three.Search(k3, out var v3) && v3 == 3);

        var single = new SingleObjectMap<object, int>();
        single.InsertEntry(k1, 1);
        Assert.Equal(1, single.Count);
        single.RemoveEntry(k1);
        Assert.Equal(0, single.Count);
    }
}
