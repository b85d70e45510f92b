/*
 * Holds a replication session's settings as plain serializable fields and reports through IsValid
 * whether together they form a usable manifest.
 */
using System;

namespace Lanmera.Networking
{
    [Serializable]
    public sealed class ReplicationV10Manifest
    {
        public int ProtocolVersion;
        public string MatchEpoch;
        public string LayoutId;
        public string SessionKind;
        public ulong EntityEpoch;
        public int HumanSlotCount;
        public int FactionCount;

        /// <summary>
        /// Also needs non-blank strings, a non-zero entity epoch, 1 to 4 human slots and 2 to 4
        /// factions, with no more humans than factions; for example 3 humans with 2 factions fails.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // The protocol version must equal the one AuthoritativeMatchHost.Submit accepts.
                return ProtocolVersion == MultiplayerConfiguration.CurrentProtocolVersion
                    && !string.IsNullOrWhiteSpace(MatchEpoch)
                    && !string.IsNullOrWhiteSpace(LayoutId)
                    && !string.IsNullOrWhiteSpace(SessionKind)
                    && EntityEpoch != 0UL
                    && HumanSlotCount > 0
                    && HumanSlotCount <= 4
                    && FactionCount >= 2
                    && FactionCount <= 4
                    && HumanSlotCount <= FactionCount;
            }
        }
    }
}
