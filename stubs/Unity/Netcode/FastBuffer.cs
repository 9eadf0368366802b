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
            buffer = new byte[size];
            maxCapacity = Math.Max(size, maxSize);
        }

        public int Position { get; private set; }
        public int Length { get; private set; }
        public int Capacity => buffer.Length;
        public int MaxCapacity => maxCapacity;

        // A 4-byte length, then the characters: two bytes each, or one with oneByteChars.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] chars = oneByteChars ? Encoding.Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s);
            Reserve(4 + chars.Length);
            BitConverter.TryWriteBytes(new Span<byte>(buffer, Position, 4), (uint)s.Length);
            chars.CopyTo(buffer, Position + 4);
            Position += 4 + chars.Length;
            Length = Math.Max(Length, Position);
        }

        public byte[] ToArray()
        {
            return buffer.AsSpan(0, Length).ToArray();
        }

        public void Dispose()
        {
        }

        private void Reserve(int bytes)
        {
            int needed = Position + bytes;
            if (needed <= buffer.Length)
            {
                return;
            }
            if (needed > maxCapacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            Array.Resize(ref buffer, Math.Min(maxCapacity, Math.Max(needed, buffer.Length * 2)));
        }
    }

    public class FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;

        // Takes a copy of the bytes written so far.
        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset)
        {
        }

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            this.buffer = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();
        }

        public int Position { get; private set; }
        public int Length => buffer.Length;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            Check(4);
            int count = (int)BitConverter.ToUInt32(buffer, Position);
            int bytes = oneByteChars ? count : count * 2;
            Check(4 + bytes);
            s = oneByteChars ? Encoding.Latin1.GetString(buffer, Position + 4, bytes) : Encoding.Unicode.GetString(buffer, Position + 4, bytes);
            Position += 4 + bytes;
        }

        public void Dispose()
        {
        }

        private void Check(int bytes)
        {
            if (bytes < 0 || Position + bytes > buffer.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
        }
    }
}
