/*
 * Declares serializable data carriers for command results, authoritative events, join replies,
 * command tickets and participant records. They hold data only and contain no logic.
 */
using System;
using Unity.Collections;

namespace Lanmera.Networking
{
    [Serializable]
    public sealed class CommandResultEnvelope
    {
        public string MatchEpoch;
        public string RequestId;
        public uint ClientSequence;
        public string Authorization;
        public bool Executed;
        public string RejectionCode;
        public string Report;
        public long SimulationTick;
        public bool Replayed;
        /// <summary>
        /// Defaults to -1 unless a value is assigned.
        /// </summary>
        public long ResultingRevision = -1;
    }

    [Serializable]
    public sealed class AuthoritativeEventEnvelope
    {
        public string MatchEpoch;
        public long EventSequence;
        public long SimulationTick;
        public string EventType;
        public string PayloadJson;
        /// <summary>
        /// Defaults to -1 unless a value is assigned.
        /// </summary>
        public int AudienceFactionId = -1;
    }

    [Serializable]
    public sealed class SessionJoinResult
    {
        public bool Approved;
        public JoinRejection Rejection;
        public string Reason;
        public AuthoritativeSessionDescriptor Descriptor;
    }

    /// <summary>
    /// Both values are fixed at construction and exposed only through get-only properties.
    /// </summary>
    [Serializable]
    public readonly struct CommandTicket
    {
        public CommandTicket(string requestId, uint clientSequence)
        {
            RequestId = requestId;
            ClientSequence = clientSequence;
        }

        public string RequestId { get; }
        public uint ClientSequence { get; }
    }

    [Serializable]
    public sealed class AuthorizedParticipant
    {
        public int FactionId;
        public string ParticipantId;
        public ulong ConnectionId;
        public uint LeaseGeneration;
    }
}
