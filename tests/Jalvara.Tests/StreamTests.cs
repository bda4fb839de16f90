/*
 * Tests BlockingMemoryStream through small subclasses (TestStream from TracingTests,
 * ReadOnlyStream and PooledStream), covering separate read and write cursors, blocking and
 * non-blocking reads with timeouts and cancellation, shrinking, and read-only or pooled backing
 * memory. It also tests HGlobalMemoryStream over unmanaged memory and the CopyToAsync extension.
 * ReadTimeout is set in tests where a read could otherwise block.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.IO;
using Xunit;
using TestStream = Jalvara.Tests.TracingTests.TestStream;

namespace Jalvara.Tests;

public class StreamTests
{
    [Fact]
    public void MemoryStream_ReadsWhatWasWritten_WithSeparateCursors()
    {
        using var stream = new TestStream { ReadTimeout = 2000 };
        // Write moves only the write cursor, so reading starts at the beginning.
        stream.Write(new byte[] { 1, 2, 3 }, 0, 3);

        var buffer = new byte[2];
        Assert.Equal(2, stream.Read(buffer, 0, 2));
        Assert.Equal(new byte[] { 1, 2 }, buffer);
        var rest = Task.Run(() => stream.Read(buffer, 0, 2)); // one byte is still there
        Assert.True(rest.Wait(1000));
        Assert.Equal(1, rest.Result);
        Assert.Equal(3, buffer[0]);
    }

    [Fact]
    public void MemoryStream_OverwriteAfterSeekKeepsLength_AndShrinkKeepsUnreadBytes()
    {
        using var stream = new TestStream { ReadTimeout = 2000 };
        stream.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
        Assert.Equal(2, stream.Read(new byte[2], 0, 2));
        // Moves only the write cursor back to 0; overwriting byte 0 keeps the length at 5, while
        // the 2 bytes already read stay read.
        stream.Seek(0, StreamCursor.Write);
        stream.Write(new byte[] { 9 }, 0, 1);
        Assert.Equal(5, stream.Length);
        Assert.Equal(3, stream.Available); // the unread bytes
        Assert.Equal(new byte[] { 9, 2, 3, 4, 5 }, stream.ToArray().ToArray());

        using var big = new TestStream { ReadTimeout = 2000 };
        var data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        big.Write(data, 0, data.Length);
        big.Read(new byte[100], 0, 100);
        // Shrink drops the 100 bytes already read: the length goes from 300 to 200, and bytes 100
        // to 299 are still readable.
        big.Shrink();
        Assert.Equal(200, big.Length);
        var rest = new byte[200];
        Assert.Equal(200, big.Read(rest, 0, 200));
        Assert.Equal(data.Skip(100), rest);

        using var readOnly = new ReadOnlyStream(new byte[] { 5, 6, 7 });
        Assert.Equal(2, readOnly.Read(new byte[2], 0, 2));
        Assert.Equal(new byte[] { 5, 6, 7 }, readOnly.ToArray().ToArray());
        // A stream built over ReadOnlyMemory rejects writes with an InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => readOnly.Write(new byte[1], 0, 1));
    }

    private sealed class ReadOnlyStream : BlockingMemoryStream
    {
        public ReadOnlyStream(ReadOnlyMemory<byte> memory) : base(memory) { }
    }

    [Fact]
    public void BlockingRead_WaitsForAWriter_WithoutHoldingOffOtherReaders()
    {
        using var stream = new TestStream();
        var buffer = new byte[3];
        // LongRunning gives the blocking reader its own thread, and the last argument is how long
        // the read may wait.
        var reader = Task.Factory.StartNew(() => stream.Read(buffer, 0, 3, 3000), TaskCreationOptions.LongRunning);
        // Spins until the reader is running, so the 100 ms check below sees a blocked read and not
        // a task that has not started.
        SpinWait.SpinUntil(() => reader.Status == TaskStatus.Running);
        Assert.False(reader.Wait(100)); // waiting for data

        var watch = Stopwatch.StartNew();
        Assert.False(stream.TryRead(new byte[1], 0, 1, out _)); // never waits, also not for the reader's lock
        // The 1500 ms bound only checks that TryRead did not sit out the reader's 3000 ms wait.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1500);

        stream.Write(new byte[] { 7, 8, 9 }, 0, 3);
        // The write wakes the reader, which gets all three bytes.
        Assert.Equal(3, reader.Result);
        Assert.Equal(new byte[] { 7, 8, 9 }, buffer);
    }

    [Fact]
    public void TryReadWithTimeout_WaitsThenReportsNoData()
    {
        using var stream = new TestStream();
        var watch = Stopwatch.StartNew();

        Assert.False(stream.TryRead(new byte[1], 0, 1, TimeSpan.FromMilliseconds(100), out var read));

        Assert.Equal(0, read);
        // The 80 ms lower bound shows the 100 ms wait really happened, with some slack.
        Assert.InRange(watch.ElapsedMilliseconds, 80, 1500);
        Assert.Throws<TimeoutException>(() => stream.Read(new byte[1], 0, 1, 50));

        using var cts = new CancellationTokenSource(100);
        watch.Restart();
        // Cancelling after 100 ms ends a read that would otherwise wait up to 3000 ms.
        Assert.Throws<OperationCanceledException>(() => stream.Read(new byte[3], 0, 3, 3000, cts.Token));
        Assert.InRange(watch.ElapsedMilliseconds, 80, 2000);
    }

    [Fact]
    public void HGlobalStream_WritesSeeksAndReadsTheBlock()
    {
        // Passing true makes the stream own the block; the borrowed case below passes false and
        // frees its block itself.
        using var stream = new HGlobalMemoryStream(Marshal.AllocHGlobal(4), 4, true);
        stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
        Assert.Equal(1, Marshal.ReadByte(stream.Handle));
        // Capacity is fixed at 4 bytes, so a fifth byte throws EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => stream.Write(new byte[1], 0, 1));

        stream.Position = 4; // the end is a valid position
        // Seeking -3 from the end at 4 gives position 1.
        Assert.Equal(1, stream.Seek(-3, SeekOrigin.End));
        var buffer = new byte[4];
        Assert.Equal(3, stream.Read(buffer, 0, 4));
        // Reading from position 1 returns the bytes 2, 3 and 4, and leaves buffer[3] at 0.
        Assert.Equal(new byte[] { 2, 3, 4, 0 }, buffer);
        // At the end, Read returns 0.
        Assert.Equal(0, stream.Read(buffer, 0, 4));

        var block = Marshal.AllocHGlobal(4);
        using (var borrowed = new HGlobalMemoryStream(block, 4, false))
            Assert.Throws<NotSupportedException>(() => borrowed.SetLength(8)); // the block is not its own to move
        Marshal.FreeHGlobal(block);
    }

    [Fact]
    public async Task CopyToAsync_CopiesEverything_AndHonoursCancellation()
    {
        // 20000 bytes, with (byte)i cycling through 0 to 255.
        var data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        using var target = new TestStream();

        await Jalvara.Extensions.CopyToAsync(new MemoryStream(data), target, CancellationToken.None);

        Assert.Equal(data, target.ToArray().ToArray());
        // A token that is already cancelled makes CopyToAsync throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Jalvara.Extensions.CopyToAsync(new MemoryStream(data), target, new CancellationToken(true)));
    }

    [Fact]
    public void MemoryStream_SkipsOffsetBytes_ShowsOnlyWrittenData_AndReturnsItsArrayOnce()
    {
        var pool = ArrayPool<byte>.Create();
        pool.Rent(256); // another renter's array is out, so the pool has room for a second return
        var stream = new PooledStream(pool);
        stream.Write(new byte[] { 0, 1, 2 }, 1, 2); // the byte before the offset is skipped
        Assert.Equal(new byte[] { 1, 2 }, stream.ToArray().ToArray());
        Assert.Equal(new byte[] { 1, 2 }, stream.Data.ToArray()); // not the whole rented array

        // Close followed by Dispose must return the rented array only once; a double return would
        // put the same array in the pool twice, and the two rents below would then get the same
        // instance.
        stream.Close();
        stream.Dispose();
        Assert.NotSame(pool.Rent(256), pool.Rent(256));
    }

    private sealed class PooledStream : BlockingMemoryStream
    {
        public PooledStream(ArrayPool<byte> pool) : base(pool) { }
    }
}
