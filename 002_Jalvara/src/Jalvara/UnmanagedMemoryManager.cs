/*
 * Presents memory at a raw pointer as Memory<T> through MemoryManager<T>, without owning, copying
 * or freeing that memory. Pin only offsets the pointer, so Unpin and Dispose have nothing to
 * release.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jalvara
{
    public sealed unsafe class UnmanagedMemoryManager<T> : MemoryManager<T>
    {
        private readonly unsafe void* _pointer;
        private readonly int _length;

        public unsafe UnmanagedMemoryManager(ReadOnlySpan<T> span)
        {
            // Takes the address of the span's first element without pinning it, so the span must
            // refer to memory that does not move, such as stack, native or already pinned memory,
            // for as long as this manager is used.
            _pointer = Unsafe.AsPointer(ref MemoryMarshal.GetReference<T>(span));
            _length = span.Length;
        }

        public unsafe UnmanagedMemoryManager(T* pointer, int length) : this((void*) pointer, length)
        {

        }

        private unsafe UnmanagedMemoryManager(void* pointer, int length)
        {
            Guard.PositiveArgument(length, true, nameof(length));
            _pointer = pointer;
            _length = length;
        }

        /// <summary>
        /// Span&lt;T&gt;'s pointer constructor throws ArgumentException when T is, or contains, a
        /// reference type.
        /// </summary>
        public override unsafe Span<T> GetSpan() => new Span<T>(_pointer, _length);

        public override unsafe MemoryHandle Pin(int elementIndex = 0)
        {
            Guard.ValidRange(elementIndex, _length, nameof(elementIndex));
            return new MemoryHandle(Unsafe.Add<T>(_pointer, elementIndex), default, null);
        }

        public override void Unpin()
        {
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
