/*
 * Wraps a byte buffer that is either borrowed memory or a block rented from
 * MemoryPool<byte>.Shared. Only the length and owner constructors set Owner, and Dispose disposes
 * it. The implicit conversions let the struct stand in for memory or spans, and all copies share
 * one Owner.
 */
using System;
using System.Buffers;

namespace Jalvara
{
    public readonly struct MemoryRent : IDisposable
    {
        private readonly Memory<byte> buffer;

        public IMemoryOwner<byte>? Owner { get; }

        public static implicit operator
            MemoryRent(ReadOnlyMemory<byte> rent) => new(rent);

        public static implicit operator
            ReadOnlyMemory<byte>(MemoryRent rent) => rent.Memory;

        public static implicit operator
            ReadOnlySpan<byte>(MemoryRent rent) => rent.Memory.Span;

        public static implicit operator 
            Span<byte>(MemoryRent rent) => rent.Memory.Span;

        public Memory<byte> Memory => buffer;

        public MemoryRent(ReadOnlyMemory<byte> buffer)
        {
            Owner = null;
            this.buffer = buffer.AsMemory();
        }

        public MemoryRent(Span<byte> buffer)
        {
            Owner = null;
            this.buffer = buffer.AsMemory();
        }

        public MemoryRent(int length)
        {
            Owner = MemoryPool<byte>.Shared.Rent(length);
            // The pool can return a larger block, so Memory is cut to exactly length bytes.
            buffer = Owner.Memory.Slice(0, length);
        }

        public MemoryRent(Memory<byte> buffer)
        {
            this.buffer = buffer;
            this.Owner = null;
        }

        public MemoryRent(IMemoryOwner<byte> owner, Memory<byte> buffer)
        {
            this.Owner = owner;
            this.buffer = buffer;
        }

        /// <summary>
        /// Does nothing for wrapped memory; after a rented block is disposed, Memory must not be
        /// used.
        /// </summary>
        public void Dispose()
        {
            Owner?.Dispose();
        }
    }
}
