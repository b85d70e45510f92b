// Stand-in for the Unity Netcode package: FastBufferWriter/FastBufferReader over a real little-endian byte buffer.
using System;
using System.Buffers.Binary;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        sealed class State { public byte[] Buffer; public int Length; public int MaxCapacity; }
        readonly State _s;

        /// <summary>
        /// The allocator is ignored and the buffer is a managed array, whereas Netcode's writer
        /// allocates native memory with that allocator, which Dispose then frees.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _s = new State { Buffer = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Length => _s?.Length ?? 0;

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            if (copy.Length > 0) Array.Copy(_s.Buffer, copy, copy.Length);
            return copy;
        }

        public void Dispose() { if (_s != null) { _s.Buffer = null; _s.Length = 0; } }

        Span<byte> Reserve(int count)
        {
            if (_s?.Buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int end = _s.Length + count;
            if (end > _s.Buffer.Length)
            {
                if (end > _s.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
                var grown = new byte[Math.Min(_s.MaxCapacity, Math.Max(end, _s.Buffer.Length * 2))];
                Array.Copy(_s.Buffer, grown, _s.Length);
                _s.Buffer = grown;
            }
            var span = _s.Buffer.AsSpan(_s.Length, count);
            _s.Length = end;
            return span;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            int count = size < 0 ? value.Length - offset : size;
            value.AsSpan(offset, count).CopyTo(Reserve(count));
        }

        public void WriteValueSafe(in byte value) => Reserve(1)[0] = value;
        public void WriteValueSafe(in sbyte value) => Reserve(1)[0] = unchecked((byte)value);
        public void WriteValueSafe(in bool value) => Reserve(1)[0] = value ? (byte)1 : (byte)0;
        public void WriteValueSafe(in short value) => BinaryPrimitives.WriteInt16LittleEndian(Reserve(2), value);
        public void WriteValueSafe(in ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), value);
        public void WriteValueSafe(in int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
        public void WriteValueSafe(in uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value);
        public void WriteValueSafe(in long value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);
        public void WriteValueSafe(in ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), value);
        public void WriteValueSafe(in float value) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);
        public void WriteValueSafe(in double value) => BinaryPrimitives.WriteDoubleLittleEndian(Reserve(8), value);

        public void WriteValueSafe(in Vector2 value)
        {
            var span = Reserve(8);
            BinaryPrimitives.WriteSingleLittleEndian(span, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(4), value.y);
        }

        public void WriteValueSafe(in Vector3 value)
        {
            var span = Reserve(12);
            BinaryPrimitives.WriteSingleLittleEndian(span, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(4), value.y);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(8), value.z);
        }

        // A string is its character count (uint) then each UTF-16 code unit (2 bytes), or one byte a character.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            var span = Reserve(4 + s.Length * (oneByteChars ? 1 : 2));
            BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) span[4 + i] = unchecked((byte)s[i]);
                else BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(4 + i * 2), s[i]);
            }
        }

        // A fixed string is its UTF-8 byte count (int) then the bytes.
        public void WriteValueSafe(in FixedString4096Bytes value)
        {
            byte[] bytes = value.Utf8Bytes;
            var span = Reserve(4 + bytes.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span, bytes.Length);
            bytes.CopyTo(span.Slice(4));
        }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class State { public byte[] Buffer; public int Length; public int Position; }
        readonly State _s;

        /// <summary>
        /// The allocator is ignored and the slice is always copied into a managed array, whereas
        /// Netcode's reader copies it into native memory from that allocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            int count = length < 0 ? buffer.Length - offset : length;
            var copy = new byte[count];
            Array.Copy(buffer, offset, copy, 0, count);
            _s = new State { Buffer = copy, Length = count };
        }

        public int Length => _s?.Length ?? 0;
        public int Position => _s?.Position ?? 0;

        public void Dispose() { if (_s != null) { _s.Buffer = null; _s.Length = 0; _s.Position = 0; } }

        ReadOnlySpan<byte> Take(int count)
        {
            if (_s?.Buffer == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            if (count < 0 || _s.Position + count > _s.Length) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(_s.Buffer, _s.Position, count);
            _s.Position += count;
            return span;
        }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (offset < 0 || offset + bytesToRead > value.Length) throw new ArgumentOutOfRangeException(nameof(bytesToRead));
            Take(bytesToRead).CopyTo(value.AsSpan(offset));
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out sbyte value) => value = unchecked((sbyte)Take(1)[0]);
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out short value) => value = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public void ReadValueSafe(out ushort value) => value = BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out uint value) => value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void ReadValueSafe(out long value) => value = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValueSafe(out float value) => value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public void ReadValueSafe(out double value) => value = BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

        public void ReadValueSafe(out Vector2 value)
        {
            var span = Take(8);
            value = new Vector2(BinaryPrimitives.ReadSingleLittleEndian(span), BinaryPrimitives.ReadSingleLittleEndian(span.Slice(4)));
        }

        public void ReadValueSafe(out Vector3 value)
        {
            var span = Take(12);
            value = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(span), BinaryPrimitives.ReadSingleLittleEndian(span.Slice(4)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(8)));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
            long bytes = (long)count * (oneByteChars ? 1 : 2);
            if (bytes > Length - Position) throw new OverflowException("Reading past the end of the buffer");
            var span = Take((int)bytes);
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)span[i] : (char)BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i * 2));
            s = new string(chars);
        }

        public void ReadValueSafe(out FixedString4096Bytes value)
        {
            int count = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
            if (count < 0 || count > FixedString4096Bytes.UTF8MaxLengthInBytes) throw new OverflowException("Fixed string length out of range");
            value = new FixedString4096Bytes(Take(count).ToArray());
        }
    }
}
