/*
 * Checks the library's object pools, its pooled one-shot timer, and helpers that expose memory as
 * arrays or spans. Each fact stands alone. The two stack helpers are kept out of line so that each
 * call gets its own frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Jalvara.Tests;

public class MemoryAndPoolTests
{
    [Fact]
    public void Pools_HandOutResetObjects()
    {
        var lists = Pools.List<int>();
        var list = lists.Get();
        list.Add(1);
        lists.Return(list);
        // The pool must hand back the very list it received, and that list must now be empty.
        Assert.Same(list, lists.Get());
        Assert.Empty(list);

        var returned = new List<string>();
        // The factory names items from returned.Count, and the second delegate runs on Return, so
        // the first item is x0 and Return records it once.
        var pool = Pools.Create(() => "x" + returned.Count, returned.Add);
        var item = pool.Get();
        pool.Return(item);
        Assert.Equal(new[] { "x0" }, returned);
        Assert.Same(item, pool.Get());
    }

    [Fact]
    public void PooledTimer_FiresOnce_AndIsStoppedWhenBackInThePool()
    {
        int calls = 0;
        using var fired = new ManualResetEventSlim();
        // The callback counts calls and signals fired, so the fact can wait for the first tick
        // without guessing its timing.
        var timer = Pools.Timers.Get(20, _ => { Interlocked.Increment(ref calls); fired.Set(); });

        Assert.True(fired.Wait(TimeSpan.FromSeconds(10)));
        // Once it has fired, the timer must turn disabled within 200 ms, the sign that it went
        // back to the pool stopped.
        Assert.True(SpinWait.SpinUntil(() => !((System.Timers.Timer)timer).Enabled, 200));
        // The sleep leaves room for more ticks had the timer kept running; calls must still be
        // one.
        Thread.Sleep(60);
        Assert.Equal(1, calls);
        // A zero wait only polls: the timer's WaitHandle must not be signalled.
        Assert.False(timer.WaitHandle.WaitOne(0));
    }

    [Fact]
    public unsafe void RentedAndUnmanagedMemory()
    {
        var native = (byte*)NativeMemory.Alloc(4);
        try
        {
            var manager = new UnmanagedMemoryManager<byte>(native, 4);
            manager.Memory.Span.Fill(7);
            Assert.Equal(7, native[3]);
            // UnsafeGetArray must also work on memory with no managed array behind it, giving its
            // four bytes.
            Assert.Equal(new byte[] { 7, 7, 7, 7 }, Utils.UnsafeGetArray<byte>(manager.Memory));
        }
        finally
        {
            NativeMemory.Free(native);
        }

        var array = new byte[] { 1, 2, 3 };
        // For array-backed memory, the whole underlying array comes back, not the slice starting
        // at index 1.
        Assert.Same(array, Utils.UnsafeGetArray<byte>(array.AsMemory(1)));
        Assert.Equal("abc", new string(Utils.UnsafeGetArray("abc".AsMemory())));
    }

    /// <summary>
    /// NoInlining keeps FromStack and UseStack in separate frames, so UseStack's stackalloc can
    /// land on the stack region FromStack wrote to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Memory<byte> FromStack()
    {
        Span<byte> span = stackalloc byte[64];
        span.Fill(7);
        return span.AsMemory();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int UseStack()
    {
        Span<byte> span = stackalloc byte[256];
        span.Fill(1);
        return span[0];
    }

    [Fact]
    public void AsMemory_OfAStackSpan_OutlivesItsFrame()
    {
        var memory = FromStack();
        UseStack();

        Assert.All(memory.ToArray(), b => Assert.Equal(7, b));
        Assert.Equal(64, memory.Length);
    }
}
