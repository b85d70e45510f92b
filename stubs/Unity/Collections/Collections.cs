// Stand-in for the Unity.Collections package: allocator labels and a UTF-8 fixed string of at most 4093 bytes (real checks).
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// Only None, Temp and Persistent exist here. Unity's Allocator also has Invalid, TempJob,
    /// AudioKernel and other members.
    /// </summary>
    public enum Allocator { None = 1, Temp = 2, Persistent = 4 }

    public struct FixedString4096Bytes
    {
        internal const int UTF8MaxLengthInBytes = 4093;
        readonly byte[] _bytes;

        public FixedString4096Bytes(string source) : this(Encoding.UTF8.GetBytes(source ?? string.Empty)) { }

        internal FixedString4096Bytes(byte[] utf8)
        {
            if (utf8.Length > UTF8MaxLengthInBytes)
                throw new ArgumentException($"Conversion to FixedString4096Bytes failed: {utf8.Length} UTF-8 bytes exceed the capacity of {UTF8MaxLengthInBytes}.");
            _bytes = utf8;
        }

        internal byte[] Utf8Bytes => _bytes ?? Array.Empty<byte>();
        public override string ToString() => _bytes == null ? string.Empty : Encoding.UTF8.GetString(_bytes);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    internal static class UnsafeNamespace { }
}
