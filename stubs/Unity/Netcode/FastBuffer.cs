// Stand-in for Unity Netcode's Unity.Netcode.FastBufferWriter and FastBufferReader.
using System;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public class FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private readonly int maxCapacity;

        // maxSize below size means the buffer cannot grow, as in Netcode.
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator argument is ignored and the buffer is a managed array, whereas Netcode
            // allocates unmanaged memory with it.
            buffer = new byte[size];
            maxCapacity = Math.Max(size, maxSize);
        }

        internal int Length { get; private set; }

        // A 4-byte length, then the characters: two bytes each, or one with oneByteChars.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] chars = oneByteChars ? Encoding.Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s);
            int needed = Length + 4 + chars.Length;
            if (needed > maxCapacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            if (needed > buffer.Length)
            {
                Array.Resize(ref buffer, Math.Min(maxCapacity, Math.Max(needed, buffer.Length * 2)));
            }
            BitConverter.TryWriteBytes(new Span<byte>(buffer, Length, 4), (uint)s.Length);
            chars.CopyTo(buffer, Length + 4);
            Length = needed;
        }

        internal byte[] ToArray()
        {
            return buffer.AsSpan(0, Length).ToArray();
        }

        /// <summary>
        /// Does nothing in this stub, whereas Netcode's writer frees its unmanaged buffer here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        // Takes a copy of the bytes written so far.
        public FastBufferReader(FastBufferWriter writer, Allocator allocator)
            : this(writer.ToArray())
        {
        }

        internal FastBufferReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            Check(4);
            long bytes = BitConverter.ToUInt32(buffer, position) * (oneByteChars ? 1L : 2L);
            Check(4 + bytes);
            s = oneByteChars ? Encoding.Latin1.GetString(buffer, position + 4, (int)bytes) : Encoding.Unicode.GetString(buffer, position + 4, (int)bytes);
            position += 4 + (int)bytes;
        }

        /// <summary>
        /// Also empty, whereas Netcode's reader frees the unmanaged copy it made with its
        /// allocator.
        /// </summary>
        public void Dispose()
        {
        }

        private void Check(long bytes)
        {
            if (position + bytes > buffer.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
        }
    }
}
