/*
 * Extends a memory stream so that reads can block until a writer signals data, bounded by a
 * timeout and an optional cancellation token. OnDataAvailable sets an auto-reset event. ReadLong
 * reads at once when data is buffered or blocking is off, and otherwise waits on that event
 * through WaitForData. Every Read and TryRead overload funnels into the internal ReadLong; they
 * differ in where the timeout comes from and in whether a timeout throws or returns zero.
 */
using System;
using System.Buffers;
using System.Threading;
using Jalvara.Diagnostics.Debug;

namespace Jalvara.IO
{
	public abstract class BlockingMemoryStream : MemoryStreamBase
	{
		/// <summary>
		/// Auto-reset, so each Set wakes a single waiter; ReadLong sets it again after a read that
		/// leaves data behind.
		/// </summary>
		private readonly AutoResetEvent dataAvailableEvent = new AutoResetEvent(false);

		public override bool CanTimeout => true;
		public override int ReadTimeout { get; set; } = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
		public override int WriteTimeout { get; set; } = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

		internal virtual bool IsBlocking { get; } = true;

		public BlockingMemoryStream()
		{
		}

		public BlockingMemoryStream(ArrayPool<byte> pool) : base(pool)
		{
		}

		protected BlockingMemoryStream(ReadOnlyMemory<byte> memory) : base(memory)
		{
		}

		internal override void OnDataAvailable(long count)
		{
			EventTrace.Streams.DataAvailable(this, count);
			dataAvailableEvent.Set();
		}

		internal bool WaitForData(int timeout, CancellationToken cancellationToken)
		{
			var handles = new WaitHandle[] { dataAvailableEvent, cancellationToken.WaitHandle };

			EventTrace.Streams.WaitDataStart(this, timeout);
			// Index 0 means the data event fired, 1 the token and WaitTimeout that time ran out;
			// cancellation throws on the next line, so true only ever means data.
			var index = WaitHandle.WaitAny(handles, timeout);
			EventTrace.Streams.WaitDataStop(this, cancellationToken.IsCancellationRequested);

			cancellationToken.ThrowIfCancellationRequested();
			return index != WaitHandle.WaitTimeout;
		}

		public bool TryRead(byte[] buffer, long offset, long count, TimeSpan timeout, out long read) =>
			(read = ReadLong(buffer, offset, count, timeout.TotalMilliseconds, false)) > 0;

		/// <summary>
		/// A zero timeout sends ReadLong down its non-blocking path, so this returns false at once
		/// when nothing is buffered.
		/// </summary>
		public bool TryRead(byte[] buffer, long offset, long count, out long read)
		{
			read = ReadLong(buffer, offset, count, 0, false, default);
			return read > 0;
		}

		public int Read(Span<byte> buffer, int offset, int count, TimeSpan timeout, CancellationToken cancellationToken = default)
			=> checked((int)ReadLong(buffer, offset, count, timeout.TotalMilliseconds, true, cancellationToken));

		public int Read(Span<byte> buffer, int offset, int count, int timeout, CancellationToken cancellationToken = default)
			=> checked((int)ReadLong(buffer, offset, count, timeout, true, cancellationToken));

		public virtual long ReadLong(Span<byte> buffer, long offset, long count, TimeSpan timeout)
			=> ReadLong(buffer, offset, count, timeout.TotalMilliseconds, true);

		public override long ReadLong(Span<byte> buffer, long offset, long count)
			=> ReadLong(buffer, offset, count, ReadTimeout, true);

		internal long ReadLong(Span<byte> buffer, long offset, long count, double timeout, bool throwOnTimeout, CancellationToken cancellationToken = default)
		{
			if (!IsBlocking || timeout == 0)
			{
				using (ReadLock())
				{
					return base.ReadLong(buffer, offset, count);
				}
			}

			var timer = new MiniStopwatch(timeout);
			var readLock = ReadLock();
			timer.Start();
			// Waits only when nothing is buffered, until data comes, the time is up or the token is
			// cancelled. The check takes the writer lock, which gives back the read lock taken
			// above, so other readers are not held off while waiting.
			if (!DataAvailable) dataAvailableEvent.WaitOne((TimeSpan)timer, cancellationToken);
			if (DataAvailable)
			{
				using (ReadLock())
				{
					return base.ReadLong(buffer, offset, count);
				}
			}

			var success = WaitForData(timer.RemainingMilliseconds, cancellationToken);
			timer.Stop();
			if (!success)
			{
				// throwOnTimeout is false only for TryRead, which reports a timeout as zero bytes
				// read and a false result.
				if (throwOnTimeout) throw new TimeoutException();
				return 0;
			}

			var read = base.ReadLong(buffer, offset, count);
			if (read == 0)
			{
				throw new SynchronizationLockException("No more data available in stream despite successfull wait");
			}

			EventTrace.Streams.DataAvailable(this, read);

			// The successful wait consumed the auto-reset signal, so it is re-armed when bytes
			// remain; otherwise another blocked reader would sleep until the next write.
			if (DataAvailable)
			{
				dataAvailableEvent.Set();
			}

			return read;
		}
	}
}
