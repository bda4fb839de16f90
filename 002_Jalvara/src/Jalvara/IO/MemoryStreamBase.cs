using System;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.Diagnostics.Debug;
using Jalvara.Runtime;
using static System.Diagnostics.Debug;

namespace Jalvara.IO
{
    /// <summary>
    /// Represents the base class of two different memory stream types for reading and writing.
    /// </summary>
    [DebuggerDisplay( "Length: {Length}, Position: {Position}" )]
    public abstract class MemoryStreamBase : Stream, ISetDebugLogName
    {
        /// <summary>
        /// Bytes written so far. Reads stop here and Seek cannot move either cursor past it, while
        /// capacity can be larger.
        /// </summary>
        private long length;
        private long capacity;
        private bool closed;
        internal const long MemStreamMaxLength = long.MaxValue;
        internal StreamMode streamMode;
        private string debugName;

        private static long s_streamIdIndex = 0L;

        /// <summary>
        /// Writes land at writePos and reads start at readPos, so written data can be read back
        /// without seeking. Position maps to the read cursor only.
        /// </summary>
        private long writePos;
        private long readPos;

        /// <summary>
        /// A mutable struct held in a field, so its methods change the stored value. Copying it
        /// into a local and changing the copy would leave the stream unchanged.
        /// </summary>
        private MemoryBuffer streamBuffer;

        private long bufSeq = 0L; /* sequential id for internal buffer changes */
        internal readonly object SyncRoot = new object();

        private readonly ArrayPool<byte> pool;

        private readonly bool expandable = true;
        internal readonly int MaxByteArraySize = int.MaxValue;
        private readonly int blockSize = 8192; // default block size
        /// <summary>
        /// The one lock behind both WriteLock and SyncLock, so length, capacity and the write
        /// cursor all share its writer side.
        /// </summary>
        private readonly SingleReaderWriterLock roLock = new SingleReaderWriterLock();

        private long streamId = -1L;

        internal readonly long origin = 0L;

        /// <summary>
        /// Gets the end of the stream <paramref name="length"/>.
        /// </summary>
        public sealed override long Length
        {
            get { using( this.WriteLock() ) return this.length; }
        }

        /// <summary>
        /// Gets the end of the stream <paramref name="length"/> with the given parameter.
        /// </summary>
        internal long _Length
        {
            get => this.Length;
            set
            {
                // SyncLock is the writer lock, which returns a no-op when already held, so this
                // setter can run inside Write without blocking.
                using( this.SyncLock() )
                    this.length = value;
            }
        }

        /// <summary>
        /// Gets whether this instance supports reading.
        /// </summary>
        public override bool CanRead { get; } = true;

        /// <summary>
        /// Gets whether this instance supports seeking.
        /// </summary>
        public override bool CanSeek { get; } = true;

        /// <summary>
        /// Gets whether this instance supports writing.
        /// </summary>
        public override bool CanWrite { get; } = true;

        /// <summary>
        /// Gets or sets the position within the current data stream.
        /// </summary>
        public override long Position
        {
            // Only the read cursor moves, so writes keep landing at WritePos.
            get => this.ReadPosition;
            set
            {
                this.ReadPosition = value;
            }
        }

        /// <summary>
        /// Gets or sets the position in the data stream where writing is to be performed.
        /// </summary>
        internal virtual long WritePos
        {
            get { using( this.WriteLock() ) return this.writePos; }
            set { using( this.WriteLock() ) this.writePos = value; }
        }

        /// <summary>
        /// Returns a read-only <see cref="Memory{byte}"/> view over the stream's internal data.
        /// No copy is made; the caller is responsible for keeping the stream open while using the memory.
        /// </summary>
        public ReadOnlyMemory<byte> Data => this.ToArray();

        internal IStreamBlockCopy Copy { get; set; } = BlockCopy.Instance;

        /// <summary>
        /// Unread bytes: for example, length 100 and read position 30 give 70.
        /// </summary>
        internal virtual long Available
        {
            get
            {
                using( this.SyncLock() )
                    return checked( this.Length - this.ReadPosition );
            }
        }

        /// <summary>
        /// Gets or sets the stream's read position.
        /// </summary>
        public long ReadPosition
        {
            get { using( this.ReadLock() ) return this.readPos; }
            set
            {
                // Negative positions throw ArgumentOutOfRangeException.
                if( value < 0 || value > MemStreamMaxLength )
                    throw new ArgumentOutOfRangeException();

                this.EnsureCapacity( this.readPos );

                using( this.ReadLock() )
                    this.readPos = value;
            }
        }

        internal bool DataAvailable
        {
            get { using( this.SyncLock() ) return checked( this.Length - this.ReadPosition ) > 0; }
        }

        /// <summary>
        /// Gets or sets the capacity of the <see cref="MemoryStreamBase"/>.
        /// </summary>
        public long Capacity
        {
            get { using( this.SyncLock() ) return this.capacity; }
            set
            {
                this.EnsureNotClosed();

                // Capacity and length are read together under the lock, so the checks below
                // compare against one consistent state.
                long currentCapacity = 0L, currentLength = 0L, seq = 0L;
                byte[] newBuf = null, oldBuffer = null;

                using( this.WriteLock() )
                {
                    using( this.SyncLock() )
                    {
                        currentCapacity = this.capacity;
                        currentLength = this.Length;
                        seq = this.bufSeq;
                    }

                    // Capacity may never drop below the current length, so this setter never cuts
                    // off written data.
                    if( value < currentLength )
                        throw new ArgumentOutOfRangeException();

                    if( !this.expandable && value != currentCapacity )
                        throw new NotSupportedException();

                    if( this.expandable && value != currentCapacity )
                    {
                        // A positive capacity rents a new array and copies the old storage into
                        // it. A rented array can be longer than requested.
                        if( value > 0 )
                        {
                            oldBuffer = this.streamBuffer.ByteArray;
                            newBuf = this.Allocate( value );
                            this.streamBuffer.SetBuffer( newBuf, true );
                        }
                        else
                        {
                            // Zero is only reachable with length 0, since values below length
                            // throw above. It drops the storage and resets the read cursor and
                            // length.
                            using( this.SyncLock() )
                            {
                                oldBuffer = this.streamBuffer.ByteArray;
                                this.streamBuffer.Release();
                                this.ReadPosition = 0L;
                                this._Length = 0L;
                            }
                        }
                    }

                    using( this.SyncLock() )
                    {
                        this.capacity = value;

                        if( newBuf != null )
                        {
                            this.streamBuffer.SetBuffer( newBuf );
                        }

                        Interlocked.Increment( ref seq );
                    }
                }

                // The old array goes back to the pool only after the new one is installed and
                // filled and the locks are released. Returning it earlier would let another renter
                // overwrite bytes still being copied. A first allocation has no old array to
                // return.
                if( oldBuffer != null )
                    this.Release( oldBuffer );
            }
        }

        /// <summary>
        /// Initializes a new <see cref="MemoryStreamBase"/>.
        /// </summary>
        private MemoryStreamBase( StreamMode mode )
        {
            this.streamMode = mode;
        }

        /// <summary>
        /// Constructor with optional <see cref="ArrayPool{byte}"/>.
        /// </summary>
        /// <param name="pool">The <see cref="ArrayPool{byte}"/> to rent from.</param>
        internal MemoryStreamBase( ArrayPool<byte> pool ) : this( StreamMode.Regular )
        {
            // The given pool backs Allocate and Release. Dispose skips returning the buffer when
            // it is null.
            this.pool = pool;
        }

        /// <summary>
        /// Constructs the readonly memory variant.
        /// </summary>
        internal MemoryStreamBase( ReadOnlyMemory<byte> memory ) : this( StreamMode.ReadOnlyMemory )
        {
            // The memory is wrapped, not copied. Capacity and length both equal its size, so
            // EnsureCapacity never grows it for positions within that size.
            this.streamBuffer = new MemoryBuffer( memory );
            // Get-only auto-properties may be assigned here. With CanWrite false, EnsureWriteable
            // rejects every write.
            this.CanWrite = false;
            this.CanSeek = true;
            this.capacity = memory.Length;
            this.length = memory.Length;
        }

        /// <summary>
        /// Constructor for the base class.
        /// </summary>
        internal MemoryStreamBase() : this( StreamMode.Regular )
        {
            // The default pool is the process-wide shared ArrayPool.
            this.pool = ArrayPool<byte>.Shared;
        }

        private void prepareWrite(int count)
        {
            // Validation runs before the zero check, so a zero count still throws on a closed or
            // read-only stream.
            if( count < 0 )
                throw new ArgumentOutOfRangeException();

            this.EnsureWriteable();

            if( count == 0 )
                return;

            long theoreticalLength = this.WritePos;
            // checked turns an end past long.MaxValue into an OverflowException instead of a
            // negative value. For example, write position 1000 and count 24 require capacity 1024.
            long endPosition = checked( theoreticalLength + count );

            this.EnsureCapacity( endPosition );
        }

        /// <summary>
        /// Writes a specified number of bytes to the stream starting from a specified offset.
        /// </summary>
        public void Write(ReadOnlySpan<byte> buffer, int offset, int count)
        {
            Guard.PositiveArgument( offset );
            Guard.PositiveArgument( count );

            if( count == 0 )
                return;

            // checked makes offset plus count above int.MaxValue throw OverflowException instead
            // of wrapping negative and passing the range check below.
            int end = checked( offset + count );
            int length = buffer.Length;

            // ensure requested count is within range
            if( end > length )
                throw new ArgumentOutOfRangeException();

            // prefer the whole  span variant
            if( offset == 0 && end == length )
                this.Write( buffer );
            else
                this.Write( buffer.Slice( offset, count ) );
        }

        /// <summary>
        /// Writes a span of bytes to the stream.
        /// </summary>
        public virtual void Write(ReadOnlySpan<byte> buffer)
        {
            // Empty writes return before any lock is taken, so OnDataAvailable is not raised for
            // them.
            if( buffer.Length == 0 )
                return;

            long count; // number of bytes written
            using( this.WriteLock() )
            {
                int bufferLength = buffer.Length;

                // Growth happens inside the write lock, so no other writer sees the buffer between
                // the capacity check and the copy.
                this.prepareWrite( bufferLength );
                EventTrace.Streams.Write( this, buffer.Length );

                // copy from buffer
                this.streamBuffer.Copy( buffer, this.WritePos, bufferLength );

                // Length and write cursor change together under the lock; an overwrite before the
                // end keeps the length. count is the unread bytes; for example, read position 2
                // and length 8 after the update give 6.
                using( this.SyncLock() )
                {
                    this._Length = Math.Max( this._Length, checked( this.WritePos + bufferLength ) );
                    this.WritePos = checked( this.WritePos + bufferLength );

                    // value is always positive but to avoid accidental negative
                    // we'll use checked
                    count = checked( this._Length - this.readPos );
                    Debug.Assert( count > 0 );
                }
            }
            // Raised after the locks are released, so overrides can read from the stream without
            // the writer lock held.
            this.OnDataAvailable( count );
        }

        public override Task WriteAsync( byte[] buffer, int offset, int count, CancellationToken cancellationToken )
        {
            return base.WriteAsync( buffer, offset, count, cancellationToken );
        }


        /// <summary>
        /// Called when data becomes available after writing data to the stream;
        /// </summary>
        /// <param name="count">The number of available bytes</param>
        internal virtual void OnDataAvailable( long count )
        {
        }

        /// <summary>
        /// A null array becomes an empty span, so any positive count then fails the range check.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
            => this.Write( new ReadOnlySpan<byte>( buffer ), offset, count );

        /// <summary>
        /// Shrinks the internal buffer once data has been read from the stream.
        /// </summary>
        public virtual void Shrink()
        {
            using( this.SyncLock() )
            {
                // Only runs once the buffer exceeds the 256-byte minimum and something has been
                // read.
                if( this.streamBuffer.Length > 256 && this.Position > 0L )
                {
                    long remaining = checked( this.length - this.Position );
                    if( remaining > 0L )
                    {
                        // The unread bytes move to the front of the array; the smaller capacity
                        // then copies them into a smaller one.
                        byte[] buffer = this.streamBuffer.ByteArray;
                        BufUtils.Copy( buffer, this.Position, buffer, 0, remaining );
                        this.ReadPosition = 0L;
                        this._Length = remaining;
                        this.Capacity = remaining;
                        this.EnsureCapacity( remaining );
                    }
                    else
                    {
                        this.ReadPosition = 0L;
                        this._Length = 0L;
                        this.Capacity = this.streamBuffer.Length;
                    }

                    // Afterwards the read cursor is 0 and the write cursor equals the unread
                    // count. For example, length 1000 and position 600 leave the write cursor at
                    // 400.
                    this.WritePos = remaining;
                }
            }
        }

        /// <summary>
        /// Returns the stream contents, regardless of the <see cref="ReadPosition"/> property.
        /// </summary>
        /// <returns>A read-only memory view over the underlying <see cref="MemoryStreamBase"/>'s internal buffer.</returns>
        public ReadOnlyMemory<byte> ToArray()
        {
            using( this.ReadLock() )
            {
                // No copy is made: the view shares the internal storage (array or read-only
                // memory) and stops at length. It keeps pointing at the old array once a capacity
                // change or Dispose returns that array to the pool. Lengths above int.MaxValue
                // throw OverflowException.
                return this.streamBuffer.Data.Slice( 0, checked( (int)this.length ) );
            }
        }

        /// <summary>
        /// Writes the data in the stream to the specified buffer.
        /// </summary>
        public long ToArray( Span<byte> destination )
        {
            using var _ = this.ReadLock();
            // Span.CopyTo throws ArgumentException when the destination is shorter than length.
            this.streamBuffer.Data.Span.Slice( 0, checked( (int)this.length ) ).CopyTo( destination );

            return this.length;
        }

        /// <summary>
        /// Resizes the <see cref="MemoryStreamBase"/> buffer.
        /// </summary>
        /// <param name="value">The new capacity.</param>
        protected bool EnsureCapacity(long value)
        {
            if( value < 0 )
                throw new NotImplementedException();

            using( this.SyncLock() )
            {
                long capacity = this.capacity;

                // Only growth happens here. A request at or below capacity returns false and
                // leaves the buffer as it is.
                if( value > this.capacity )
                {
                    long newCapacity = value;

                    // initialize to default length if value is less than.
                    if( newCapacity < 256 )
                    {
                        // Small requests round up to 256; for example, a value of 10 gives
                        // capacity 256.
                        newCapacity = 256;
                    }
                    else
                    {
                        // grow the capacity by at least one block.
                        long capacityGrow = checked( capacity + this.blockSize );
                        // Growth is at least one 8192-byte block. Capacity 256 and value 300 give
                        // 8448, while capacity 10000 and value 20000 give 20000.
                        if( newCapacity < capacityGrow )
                            newCapacity = capacityGrow;

                        // Clamped to MaxByteArraySize because Allocate casts the capacity to int.
                        newCapacity = newCapacity > this.MaxByteArraySize ? this.MaxByteArraySize : newCapacity;
                    }

                    // Called while SyncLock is held. The setter's own locks come back as no-ops
                    // because the writer lock is already held.
                    this.Capacity = newCapacity;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Ensures that the stream hasn't been closed or otherwise made inaccessible.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        protected void EnsureNotClosed()
        {
            // closed is set by Dispose, so every member calling this fails after disposal.
            if( this.closed )
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Ensures that the stream is both available (see <see cref="EnsureNotClosed"/>) and writeable.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        protected void EnsureWriteable()
        {
            this.EnsureNotClosed();
            if( !this.CanWrite )
                throw new InvalidOperationException();
        }

        public sealed override int Read(byte[] buffer, int offset, int count)
            => checked( (int)this.ReadLong( buffer, offset, count ) );

        /// <summary>
        /// Sets the <see cref="MemoryStreamBase"/> length.
        /// </summary>
        /// <param name="value">The data stream length.</param>
        public override void SetLength(long value)
        {
            Guard.PositiveArgument( value );

            // The buffer grows before the new length is stored, so the length never exceeds
            // capacity.
            this.EnsureCapacity( value );

            using( this.SyncLock() )
            {
                // Both cursors are clamped to the new end; for example, length 100, read position
                // 80 and SetLength(50) leave the read position at 50. Growing does not zero the
                // bytes between the old and new end, and rented arrays may hold earlier data.
                this.length = value;
                this.writePos = Math.Min( this.writePos, value );
                this.readPos = Math.Min( this.readPos, value );
            }
        }

        /// <summary>
        /// Sets the stream's <see cref="ReadPosition"/> or <see cref="WritePos"/>, or both.
        /// </summary>
        /// <param name="offset">The memory offset.</param>
        /// <param name="origin">The <see cref="SeekOrigin"/> to begin seek operation from.</param>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        public override long Seek(Int64 offset, SeekOrigin origin)
        {
            // Moves both cursors and returns the read cursor.
            this.Seek( offset, origin, StreamCursor.ReadWrite );
            return this.ReadPosition;
        }

        /// <summary>
        /// Sets the <see cref="ReadPosition"/>, <see cref="WritePos"/>, or both depending on the value of <paramref name="cursor"/>.
        /// </summary>
        /// <param name="offset">The memory offset.</param>
        /// <param name="cursor">The stream position.</param>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        [DebuggerStepThrough]
        public void Seek(Int64 offset, StreamCursor cursor)
            => this.Seek( offset, SeekOrigin.Begin, cursor );


        /// <summary>
        /// Sets the current stream position to the given value.
        /// </summary>
        /// <param name="offset">The point relative to <paramref name="origin"/> to begin seeking from.</param>
        /// <param name="origin">Specifies the beginning, the end, or the current position as a reference point for origin, using a value of type <see cref="SeekOrigin"/>.</param>
        public void Seek(Int64 offset, SeekOrigin origin, StreamCursor cursor)
        {
            // The write cursor is handled first, so with both flags set a failing read seek leaves
            // the write cursor already moved. With SeekOrigin.Current each cursor moves relative
            // to its own position.
            long newPos;

            // seek write position
            if( (cursor & StreamCursor.Write) == StreamCursor.Write )
            {
                newPos = origin switch
                {
                    SeekOrigin.Begin => offset,
                    SeekOrigin.Current => checked( this.writePos + offset ),
                    SeekOrigin.End => checked( this.length + offset ),
                    _ => throw new ArgumentException()
                };

                if( newPos < 0 || newPos > this.length ) // cannot set write position past end
                {
                    throw new ArgumentOutOfRangeException();
                }

                this.writePos = newPos;
            }

            // seek read position
            if( (cursor & StreamCursor.Read) == StreamCursor.Read )
            {
                newPos = origin switch
                {
                    SeekOrigin.Begin => offset,
                    SeekOrigin.Current => checked( this.readPos + offset ),
                    SeekOrigin.End => checked( this.length + offset ),
                    _ => throw new ArgumentException()
                };

                if( newPos < 0 || newPos > this.length ) // cannot set read position past end
                {
                    throw new ArgumentOutOfRangeException();
                }

                this.readPos = newPos;
            }
        }

        /// <summary>
        /// Reads a specified number of bytes from the stream into the buffer, starting at a specified position.
        /// </summary>
        public int Read(byte[] buffer, long offset, int count)
            => checked( (int)this.ReadLong( buffer, offset, count ) );

        public virtual long ReadLong(Span<byte> buffer, long offset, long count)
        {
            // The default update advances the read cursor by the bytes copied.
            return this.ReadLong( buffer, offset, count, x => checked( this.ReadPosition + x ) );
        }

        /// <summary>
        /// This overload lets callers choose the new read position from the byte count.
        /// </summary>
        internal long ReadLong(Span<byte> buffer, long offset, long count, Func<long, long> positionUpdate)
        {
            Guard.PositiveArgument( offset );
            Guard.PositiveArgument( count );

            Debug.Assert( !(positionUpdate is null) );

            this.EnsureNotClosed();

            using( this.ReadLock() )
            {
                long readPos = this.readPos;
                // Copies at most the unread bytes. At the end of the data it returns 0, which
                // Stream callers read as end of stream.
                long bytesToCopy = Math.Min( count, checked( this.length - this.readPos ) );
                if( bytesToCopy <= 0 )
                    return 0;

                // Slice throws when offset plus bytesToCopy exceeds the destination, and the cursor
                // is then left unchanged.
                checked { this.streamBuffer.CopyTo( (int)readPos, buffer.Slice( (int)offset, (int)bytesToCopy ) ); }
                EventTrace.Streams.Read( this, checked( (int)bytesToCopy ) );

                long newPos = positionUpdate( bytesToCopy );
                // The ReadPosition setter takes ReadLock again, which is a no-op here because the
                // reader lock is held.
                this.ReadPosition = newPos;

                return bytesToCopy;
            }
        }

        /// <summary>
        /// Clears all buffers for this stream and causes any buffered data to be written to the underlying device
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="Stream"/> and optionally releases the managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose( disposing );
            // Marks the stream closed so later calls through EnsureNotClosed throw.
            this.closed = true;

            if( disposing )
            {
                // Only an attached array is returned to the pool, and then dropped, so a second
                // Dispose (Close then Dispose) returns nothing. The read-only variant holds no
                // array, and a null pool skips the return.
                if( this.streamBuffer.ByteArray != null && this.pool != null )
                {
                    this.pool.Return( this.streamBuffer.ByteArray );
                    this.streamBuffer.Release();
                }
            }
        }

        internal string DebugPrefix
            => this.debugName != null ? $"[{this.debugName}] " : string.Empty;

        internal long ID
        {
            // Assigned from a process-wide counter on first read, so IDs start at 1 and follow
            // first use, not construction.
            get => this.streamId = this.streamId == -1L
                 ? Interlocked.Increment( ref s_streamIdIndex )
                 : this.streamId;
        }

        void ISetDebugLogName.SetLogName( string logName )
            => this.debugName = logName;

        /// <summary>
        /// SyncLock and WriteLock are the same lock, so taking either one inside the other returns
        /// a no-op.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        internal IDisposable SyncLock()
        {
            // no need to lock if the lock is already held
            return this.WriteLock();
        }

        sealed class Lock : IDisposable
        {
            private readonly IDisposable inner;
            private System.Timers.Timer timer;
            private readonly System.Diagnostics.StackTrace stackTrace;
            private readonly string name, dbgPrefix;
            private object monitor1, monitor2;

            private Lock()
            {
                this.stackTrace = new System.Diagnostics.StackTrace();
                this.initTimer();
            }

            public Lock(IDisposable disposable, string name)
            {
                this.stackTrace = new System.Diagnostics.StackTrace();
                this.inner = disposable;
            }

            public Lock(int lockTimeout, object monitor, string dbgPrefix, string lockName) : this()
            {
                this.name = lockName;
                this.dbgPrefix = dbgPrefix;
                this.enter( lockTimeout, monitor, lockName );
                this.timer.Start();
            }

            public Lock(int lockTimeout, object readMonitor, object writeMonitor, string dbgPrefix) : this()
            {
                this.dbgPrefix = dbgPrefix;
                // This constructor always takes the read monitor before the write monitor.
                this.enter( lockTimeout, readMonitor, "SYNC/READ" );
                this.enter( lockTimeout, writeMonitor, "SYNC/WRITE" );
                this.name = "SYNC";
                this.timer.Start();
            }

            private void enter(int timeout, object monitor, string lockName)
            {
                // entering same lock in the same context will not
                // block and will return immediately.
                if( monitor.IsEntered() )
                {
                }
                else
                {
                    // A timeout records nothing and throws TimeoutException.
                    if( !Monitor.TryEnter( monitor, timeout ) )
                    {
                        string msg = $"{dbgPrefix} timeout acquiring {lockName} lock";

                        throw new TimeoutException();
                    }

                    // Only monitors entered here are recorded, so Dispose never exits one that was
                    // already held before.
                    if( monitor1 == null )
                        monitor1 = monitor;
                    else
                        monitor2 = monitor;
                }
            }

            private void initTimer()
            {
                // A single-shot 2000 ms timer, started once the monitors are held and stopped on
                // Dispose.
                this.timer = new System.Timers.Timer( 2000 );
                this.timer.Elapsed += ( o, e ) =>
                {
                };

                this.timer.AutoReset = false;
            }

            public void Dispose()
            {
                this.timer.Stop();

                if( monitor1 != null )
                {
                    Monitor.Exit( monitor1 );
                }

                if( monitor2 != null )
                {
                    Monitor.Exit( monitor2 );
                }
            }
        }

        internal IDisposable WriteLock()
        {
            // Nested calls get a no-op, so only the outermost disposal releases the writer lock.
            if( this.roLock.IsWriterLockHeld )
                return Disposable.NoOp;

            var rwLock = this.roLock.AcquireWriterLock();
            EventTrace.MemoryStreamBase.WriteLockAcquired( this );

            return Disposable.From( ( ) =>
            {
                this.roLock.ReleaseWriterLock();
                rwLock.Dispose();
                EventTrace.MemoryStreamBase.WriteLockReleased( this );
            } );
        }

        internal IDisposable ReadLock()
        {
            // Nested calls get a no-op, so only the outermost disposal releases the reader lock.
            if( this.roLock.IsReaderLockHeld )
                return Disposable.NoOp;

            this.roLock.EnterReaderLock();
            EventTrace.MemoryStreamBase.ReadLockAcquired( this );
            return Disposable.From( this.roLock.ReleaseReaderLock );
        }

        internal void Clear(long position, int count)
            => this.streamBuffer.Clear( position, count );

        protected virtual void Release(byte[] array)
        {
            Debug.Assert( this.pool != null );
            this.pool.Return( array );
        }

        protected virtual byte[] Allocate(long value)
        {
            Debug.Assert( this.pool != null );
            // Rent may return an array longer than value, so capacity is tracked separately.
            // Values above int.MaxValue throw OverflowException.
            return this.pool.Rent( checked( (int)value ) );
        }

        // not thread safe!
        internal struct MemoryBuffer
        {
            private enum BufferType
            {
                ByteArray, ReadOnlyMemory, Memory
            }

            private BufferType bufferType;

            private byte[] byteArray;
            private ReadOnlyMemory<byte>? roMemory;
            private Memory<byte>? memory;

            internal byte[] ByteArray => this.byteArray;

            /// <summary>
            /// This is the length of the backing storage, not of the stream data, and 0 when
            /// nothing is attached.
            /// </summary>
            public int Length =>
                ( this.bufferType ) switch
                {
                    BufferType.ByteArray => this.byteArray?.Length ?? 0,
                    BufferType.Memory => this.memory?.Length ?? 0,
                    BufferType.ReadOnlyMemory => this.roMemory?.Length ?? 0,
                    _ => throw new NotImplementedException(),
                };

            /// <summary>
            /// Returns a read-only <see cref="Memory{byte}"/> view over the buffer content.
            /// </summary>
            public ReadOnlyMemory<byte> Data =>
                ( this.bufferType ) switch
                {
                    BufferType.ReadOnlyMemory => this.roMemory ?? ReadOnlyMemory<byte>.Empty,
                    BufferType.Memory => this.memory is null
                                             ? new ReadOnlyMemory<byte>()
                                             : new ReadOnlyMemory<byte>( this.memory.Value.ToArray() ),
                    BufferType.ByteArray => new ReadOnlyMemory<byte>( this.byteArray ),
                    _ => throw new NotImplementedException(),
                };

            // byte ctor (managed)
            public MemoryBuffer(byte[] memory)
            {
                this.bufferType = BufferType.ByteArray;
                this.roMemory = null;
                this.memory = null;
                this.byteArray = memory;
            }

            // memory ctor
            public MemoryBuffer(Memory<byte> memory)
            {
                this.bufferType = BufferType.Memory;
                this.roMemory = null;
                this.memory = memory;
                this.byteArray = null;
            }

            // roMemory ctor
            public MemoryBuffer(ReadOnlyMemory<byte> memory)
            {
                this.bufferType = BufferType.ReadOnlyMemory;
                this.roMemory = memory;
                this.memory = null;
                this.byteArray = null;
            }

            public void Write(long pos, byte[] buffer, int offset, int count)
            {
                switch( this.bufferType )
                {
                    case BufferType.ByteArray:
                        if( this.byteArray is null ) throw new NotImplementedException();
                        BufUtils.Copy( buffer, offset, this.byteArray, pos, count );
                        break;
                    case BufferType.Memory:
                        if( !this.memory.HasValue ) throw new NotImplementedException();
                        for( int i = 0; i < count; i++ )
                            checked { this.memory.Value.Span[(int)pos + i] = buffer[offset + i]; }

                        break;
                    case BufferType.ReadOnlyMemory:
                        throw new NotImplementedException();
                    default:
                        throw new NotImplementedException();
                }
            }

            public void Read(long pos, byte[] buffer, int offset, int count)
            {
                switch( this.bufferType )
                {
                    case BufferType.ByteArray:
                        if( this.byteArray != null ) BufUtils.Copy( this.byteArray, pos, buffer, offset, count );
                        break;
                    case BufferType.Memory:
                        if( this.memory != null ) BufUtils.Copy( this.memory.Value, pos, buffer, offset, count );
                        break;
                    case BufferType.ReadOnlyMemory:
                        if( this.roMemory != null ) BufUtils.Copy( this.roMemory.Value, pos, buffer, offset, count );
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            /// <summary>
            /// Switches to array storage and drops any memory views, so later reads and writes go
            /// to newBuffer.
            /// </summary>
            internal void SetBuffer(byte[] newBuffer)
            {
                this.bufferType = BufferType.ByteArray;
                this.byteArray = newBuffer;
                this.memory = null;
                this.roMemory = null;
            }

            internal void SetBuffer(byte[] newBuffer, bool copy)
            {
                if( copy )
                {
                    // len is the old storage length, read before the switch.
                    var len = this.Length;
                    this.SetBuffer( newBuffer, len );
                }
                else
                {
                    this.SetBuffer( newBuffer );
                }
            }

            internal void SetBuffer(byte[] newBuffer, long len)
            {
                // The old array must be captured before SetBuffer replaces it, otherwise the copy
                // would read from newBuffer.
                byte[] oldBuffer = this.byteArray;
                this.SetBuffer( newBuffer );

                if( len > 0 )
                {
                    // A smaller new array takes only its own length; capacity never drops below
                    // the data length, so the data still fits.
                    BufUtils.Copy( oldBuffer, 0, newBuffer, 0, Math.Min( len, newBuffer.Length ) );
                }
            }

            internal void Clear() => this.Clear( 0L, this.Length );

            /// <summary>
            /// Drops the reference to the inner buffer by setting it to <c>null</c>.
            /// </summary>
            internal void Release() => this.byteArray = null;

            internal void Copy(ReadOnlySpan<byte> buffer, long pos, int count)
            {
                switch( this.bufferType )
                {
                    case BufferType.ByteArray:
                        Debug.Assert( this.byteArray != null );
                        // An index past the array end throws, which is why Write grows the buffer
                        // through prepareWrite first.
                        for( int i = 0; i < count; i++ ) this.byteArray[checked( pos + i )] = buffer[i];
                        break;
                    case BufferType.Memory:
                        Debug.Assert( this.memory.HasValue );
                        for( int i = 0; i < count; i++ ) this.memory.Value.Span[checked( (int)pos + i )] = buffer[i];
                        break;
                    case BufferType.ReadOnlyMemory:
                        // Read-only storage rejects writes with InvalidOperationException.
                        throw new InvalidOperationException();
                    default:
                        throw new NotImplementedException();
                }
            }

            internal void Copy(byte[] buffer, int offset, long pos, int count)
            {
                switch( this.bufferType )
                {
                    case BufferType.ByteArray:
                        Debug.Assert( this.byteArray != null );
                        Array.Copy( buffer, offset, this.byteArray, pos, count );
                        break;
                    case BufferType.Memory:
                        Debug.Assert( this.memory.HasValue );
                        for( int i = 0; i < count; i++ )
                            checked { this.memory.Value.Span[(int)pos + i] = buffer[offset + i]; }
                        break;
                    case BufferType.ReadOnlyMemory:
                        throw new InvalidOperationException();
                    default:
                        throw new NotImplementedException();
                }
            }

            internal void CopyTo(int pos, Span<byte> buffer)
            {
                int count = buffer.Length;

                switch( this.bufferType )
                {
                    case BufferType.ByteArray:
                        // When no storage is attached, the destination is left untouched and no
                        // error is raised.
                        if( this.byteArray != null ) this.byteArray.AsSpan( pos, count ).CopyTo( buffer );
                        break;
                    case BufferType.Memory:
                        if( this.memory != null
                         && this.memory.HasValue ) this.memory.Value.Slice( pos, count ).CopyTo( buffer );
                        break;
                    case BufferType.ReadOnlyMemory:
                        if( this.roMemory != null ) this.roMemory.Value.Slice( pos, count ).CopyTo( buffer );
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            internal void Clear(long pos, long count)
            {
                switch( this.bufferType )
                {
                    case BufferType.ByteArray:
                        if( this.byteArray != null )
                        {
                            for( int i = 0; i < count; i++ )
                                this.byteArray[checked( pos + i )] = 0;
                        }
                        break;
                    case BufferType.Memory:
                        if( this.memory != null )
                        {
                            for( int i = 0; i < count; i++ )
                                this.memory.Value.Span[checked( (int)pos + i )] = 0;
                        }
                        break;
                    case BufferType.ReadOnlyMemory:
                        throw new NotImplementedException();
                    default:
                        throw new NotImplementedException();
                }
            }
        }


        internal interface IStreamBlockCopy
        {
            void Write(WriteOperation operation, byte[] src, long offset, byte[] dst, long dstOffset, long count);
        }

        internal enum StreamMode
        {
            ReadOnlyMemory, Regular
        }

        internal enum WriteOperation
        {
            Read, Write
        }

        class BlockCopy : IStreamBlockCopy
        {
            internal static readonly BlockCopy Instance = new BlockCopy();

            public void Write(WriteOperation operation, byte[] src, long offset, byte[] dst, long dstOffset, long count)
            {
                checked
                {
                    // checked casts make offsets or counts above int.MaxValue throw
                    // OverflowException. Buffer.BlockCopy counts in bytes, which match indices for
                    // byte arrays.
                    Buffer.BlockCopy( src, (int)offset, dst, (int)dstOffset, (int)count );
                }
            }
        }
    }
}
