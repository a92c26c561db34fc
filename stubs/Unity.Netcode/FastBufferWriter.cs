/*
 * Stand-in for Unity Netcode's FastBufferWriter. The real one writes into native memory; this one
 * writes into a managed byte array that grows up to its maximum size. Values go in as their raw
 * in-memory bytes, which is little-endian on every platform the game runs on, and a write past the
 * capacity throws OverflowException as in Netcode.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>
    /// Builds a message payload. A class rather than Netcode's struct, so that calls on a
    /// <c>using</c> variable (which C# treats as read-only) still advance the write position.
    /// </summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private readonly int maxCapacity;
        private int length;

        /// <summary>
        /// Starts with room for <paramref name="size"/> bytes, growing up to
        /// <paramref name="maxSize"/> when that is larger.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            buffer = new byte[size];
            maxCapacity = Math.Max(size, maxSize);
        }

        /// <summary>
        /// Writes the raw bytes of an unmanaged value. Throws OverflowException past the capacity.
        /// </summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            MemoryMarshal.Write(Reserve(Unsafe.SizeOf<T>()), in value);
        }

        /// <summary>
        /// Writes <paramref name="size"/> bytes of <paramref name="value"/> starting at
        /// <paramref name="offset"/>; a size of -1 means the rest of the array.
        /// </summary>
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (size < 0) size = value.Length - offset;
            // Sliced first, so a bad range throws before anything is reserved.
            ReadOnlySpan<byte> source = value.AsSpan(offset, size);
            source.CopyTo(Reserve(size));
        }

        /// <summary>
        /// A copy of the bytes written so far.
        /// </summary>
        public byte[] ToArray()
        {
            if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            return buffer.AsSpan(0, length).ToArray();
        }

        public void Dispose()
        {
            buffer = null;
            length = 0;
        }

        /// <summary>
        /// Claims the next <paramref name="count"/> bytes, growing the buffer if the maximum allows.
        /// </summary>
        private Span<byte> Reserve(int count)
        {
            if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (count > maxCapacity - length)
                throw new OverflowException($"Writing {count} bytes at {length} would pass the capacity of {maxCapacity}.");
            if (length + count > buffer.Length)
            {
                // Doubles, like a List, but never past the maximum.
                long grown = Math.Max((long)buffer.Length * 2, length + count);
                Array.Resize(ref buffer, (int)Math.Min(grown, maxCapacity));
            }
            Span<byte> span = buffer.AsSpan(length, count);
            length += count;
            return span;
        }
    }
}
