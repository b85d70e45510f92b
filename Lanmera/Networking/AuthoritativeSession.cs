using System;
using Unity.Netcode;
using UnityEngine;

namespace Lanmera.Networking
{
    [Serializable]
    public sealed class AuthoritativeSessionDescriptor
    {
        /// <summary>
        /// Sessions and command envelopes whose version and epoch differ describe different matches
        /// or wire formats.
        /// </summary>
        public int ProtocolVersion;
        public string MatchEpoch;
        public string LayoutId;
        public string SessionKind;
        public int FactionId;
        public string ParticipantId;
        public int TargetPlayerCount;
    }

    [Serializable]
    public sealed class GameCommandEnvelope
    {
        public int ProtocolVersion;
        public string MatchEpoch;
        public string RequestId;
        /// <summary>
        /// Unsigned per-sender sequence. Admission rejections echo it, and for a null command they
        /// report 0.
        /// </summary>
        public uint ClientSequence;
        public string Verb;
        public string ArgumentsJson;
        public int EchoFactionId;

        /// <summary>
        /// World revision the sender displayed when constructing the command.
        /// -1 means the client had no revision to pin.
        /// </summary>
        public long ObservedRevision = -1L;
        /// <summary>
        /// Sender-supplied time. Nothing shown here uses it to order commands; ordering comes from
        /// the fixed step that drains them.
        /// </summary>
        public double ClientTimestamp;
    }
}
