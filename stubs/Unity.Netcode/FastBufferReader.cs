/*
 * Stand-in for Unity Netcode's FastBufferReader. The real one reads native memory; this one reads
 * its own copy of the given bytes. Values come out as raw little-endian bytes, mirroring
 * FastBufferWriter, and a read past the end throws OverflowException as in Netcode.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>
    /// Reads a message payload front to back. A class for the same reason as FastBufferWriter.
    /// </summary>
    public sealed class FastBufferReader : IDisposable
    {
        private byte[] buffer;

        /// <summary>
        /// Copies <paramref name="length"/> bytes of <paramref name="buffer"/> from
        /// <paramref name="offset"/>; a length of -1 means the rest of the array.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length < 0) length = buffer.Length - offset;
            // A copy, so later changes to the caller's array cannot reach the reader.
            this.buffer = buffer.AsSpan(offset, length).ToArray();
        }

        /// <summary>
        /// Total bytes the reader holds.
        /// </summary>
        public int Length => buffer == null ? 0 : buffer.Length;

        /// <summary>
        /// Bytes read so far.
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// Reads the raw bytes of an unmanaged value. Throws OverflowException past the end.
        /// </summary>
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        /// <summary>
        /// Reads <paramref name="size"/> bytes into <paramref name="value"/> at
        /// <paramref name="offset"/>. Throws OverflowException past the end.
        /// </summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Sliced first, so a bad destination throws before the position moves.
            Span<byte> destination = value.AsSpan(offset, size);
            Take(size).CopyTo(destination);
        }

        public void Dispose()
        {
            buffer = null;
            Position = 0;
        }

        /// <summary>
        /// Consumes the next <paramref name="count"/> bytes.
        /// </summary>
        private ReadOnlySpan<byte> Take(int count)
        {
            if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            if (count > buffer.Length - Position)
                throw new OverflowException($"Reading {count} bytes at {Position} would pass the end of {buffer.Length}.");
            ReadOnlySpan<byte> span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }
    }
}
