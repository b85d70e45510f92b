/*
 * Computes a 32-bit FNV-1a hash (offset basis 2166136261, prime 16777619) over one byte array, a
 * list of segments, or a list of segment groups. Every overload feeds bytes in order through the
 * same running value. Splitting the same bytes into different segments or groups therefore gives
 * the same result.
 */
namespace Lanmera.Networking
{
    public static class ReplicationV10Checksum
    {
        public static uint Compute(byte[] payload)
        {
            if (payload == null)
                throw new System.ArgumentNullException(nameof(payload));

            var checksum = 2166136261u;
            Append(ref checksum, payload);
            return checksum;
        }

        internal static uint Compute(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<byte[]>> groups)
        {
            var checksum = 2166136261u;
            for (var group = 0; group < groups.Count; group++)
            {
                for (var segment = 0; segment < groups[group].Count; segment++)
                    Append(ref checksum, groups[group][segment]);
            }
            return checksum;
        }

        internal static uint Compute(System.Collections.Generic.IReadOnlyList<byte[]> segments)
        {
            var checksum = 2166136261u;
            for (var segment = 0; segment < segments.Count; segment++)
                Append(ref checksum, segments[segment]);
            return checksum;
        }

        /// <summary>
        /// Folds each byte in with XOR and then a multiply that wraps modulo 2^32. An empty array
        /// leaves the value unchanged, so empty input returns 2166136261.
        /// </summary>
        private static void Append(ref uint checksum, byte[] bytes)
        {
            for (var index = 0; index < bytes.Length; index++)
            {
                checksum ^= bytes[index];
                checksum *= 16777619u;
            }
        }
    }
}
