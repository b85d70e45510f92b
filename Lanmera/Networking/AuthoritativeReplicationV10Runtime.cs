/*
 * Runs server-side replication for an authoritative island match. An adapter copies entity states
 * and motion out of the match and host, and a server hub tracks peers and turns those copies into
 * outbound packets. Peer registration, control handling and delta building each recapture entity
 * state into one reused list first, so the hub always sees the latest revision. Motion packets are
 * built only when the caller's tick and time labels match the host's current tick. Two immutable
 * carriers at the end hold a command result for its recipient and a numbered world event.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    public sealed class AuthoritativeReplicationV10Runtime
    {
        private readonly AuthoritativeIslandMatchReplicationV10Adapter _adapter;
        private readonly AuthoritativeMatchHost _host;
        private readonly ReplicationV10ServerHub _hub;
        private readonly List<ReplicationV10EntityState> _states;
        private readonly List<ReplicationV10MotionSample> _motion;
        /// <summary>
        /// Built once so the hub can ask for a fresh snapshot during control handling. It returns
        /// the shared _states list, which the next capture overwrites.
        /// </summary>
        private readonly Func<(long Revision, IReadOnlyList<ReplicationV10EntityState> States)> _captureStatesForControl;
        /// <summary>
        /// -1 means no state has been captured yet. CaptureState rejects any negative revision the
        /// adapter returns.
        /// </summary>
        private long _capturedRevision = -1;
        public AuthoritativeReplicationV10Runtime(AuthoritativeIslandMatch match,AuthoritativeMatchHost host,int humanSlotCount)
        {
            if(match is null)throw new ArgumentNullException(nameof(match));
            if(host is null)throw new ArgumentNullException(nameof(host));
            // Slot count must lie in 1..PlayerCount. With 4 factions, the values 1 to 4 are
            // accepted and 0 or 5 throw.
            if(humanSlotCount<=0||humanSlotCount>match.PlayerCount)throw new ArgumentOutOfRangeException(nameof(humanSlotCount));
            _host=host;
            _adapter=new AuthoritativeIslandMatchReplicationV10Adapter(match,host);
            _hub=new ReplicationV10ServerHub(_adapter.Epoch,humanSlotCount,null,_adapter);
            // Both lists are sized to the adapter's entity capacity and reused on every capture
            // instead of being reallocated.
            _states=new List<ReplicationV10EntityState>(_adapter.EntityCapacity);
            _motion=new List<ReplicationV10MotionSample>(_adapter.EntityCapacity);
            _captureStatesForControl=()=>
            {
                CaptureState();
                return(_capturedRevision,_states);
            };
            Manifest=new ReplicationV10Manifest
            {
                ProtocolVersion=MultiplayerConfiguration.CurrentProtocolVersion,
                MatchEpoch=match.MatchEpoch,
                LayoutId=match.LayoutId,
                SessionKind=SessionKinds.WireName(host.Kind),
                EntityEpoch=_adapter.Epoch,
                HumanSlotCount=humanSlotCount,
                FactionCount=match.PlayerCount
            };
            // Validation runs after all fields are set. An invalid manifest aborts construction.
            if(!Manifest.IsValid)throw new InvalidOperationException("The v10 replication manifest is invalid.");
        }
        public ReplicationV10Manifest Manifest{get;}
        public ulong Epoch=>_adapter.Epoch;
        public int PeerCount=>_hub.PeerCount;
        public long CapturedRevision=>_capturedRevision;
        public int LastMotionEntityCount=>_motion.Count;
        /// <summary>
        /// An unknown connection reports 0 rather than throwing.
        /// </summary>
        public long MotionRecordsSentTotal(ulong connectionId)=>_hub.TryGetPeer(connectionId,out var p)?p.MotionRecordsSentTotal:0;
        public int MotionDormantEntityCount(int factionId)=>_adapter.InterestDormantCount(factionId);
        public int NearSetSize(int factionId)=>_adapter.InterestNearSetSize(factionId);
        public event Action<ulong,Exception>PeerFaulted
        {
            add{_hub.PeerFaulted+=value;}
            remove{_hub.PeerFaulted-=value;}
        }
        public IReadOnlyList<ReplicationV10OutboundPacket>RegisterPeer(ulong connectionId,int factionId)
        {
            CaptureState();
            return _hub.Register(connectionId,factionId,_capturedRevision,_states);
        }
        public bool RemovePeer(ulong connectionId)=>_hub.Remove(connectionId);
        public bool IsBaselineAcknowledged(ulong connectionId)=>_hub.TryGetPeer(connectionId,out var peer)&&peer.BaselineAcknowledged;
        public bool HasPeer(ulong connectionId)=>_hub.TryGetPeer(connectionId,out _);
        public IReadOnlyList<ReplicationV10OutboundPacket>ReceiveControl(ulong connectionId,byte[]payload)
        {
            // A null or empty payload returns no packets without reaching the hub.
            if(payload is null||payload.Length==0)return Array.Empty<ReplicationV10OutboundPacket>();
            // Malformed control input that surfaces as a format, argument or overflow exception is
            // dropped and yields no reply. Any other exception type propagates to the caller.
            try
            {
                return _hub.ReceiveControl(connectionId,payload,_captureStatesForControl);
            }
            catch(FormatException)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }
            catch(ArgumentException)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }
            catch(OverflowException)
            {
                return Array.Empty<ReplicationV10OutboundPacket>();
            }
        }
        public IReadOnlyList<ReplicationV10OutboundPacket>BuildStateDeltas()
        {
            CaptureState();
            return _hub.BuildDeltas(_states,_capturedRevision);
        }
        public IReadOnlyList<ReplicationV10OutboundPacket>BuildMotion(long simulationTick,double serverTime)
        {
            // The host's tick is the source of truth. The caller's labels are only checked against
            // it.
            long tick=_host.SimulationTick;
            // Expected time is tick × 1/30, so tick 90 expects 3.0.
            double expected=tick*0.03333333333333333;
            // A mismatch beyond 1e-9, or a NaN or infinite time, throws. The hub then receives the
            // recomputed expected value, not the caller's serverTime.
            if(simulationTick!=tick||!double.IsFinite(serverTime)||Math.Abs(serverTime-expected)>1e-09)
                throw new ArgumentException("Motion labels must match the host's completed authoritative tick.");
            // Motion is copied into the reused _motion list, so LastMotionEntityCount reflects
            // this call.
            _adapter.CopyAbsoluteMotion(_motion);
            return _hub.BuildMotion(tick,expected,_motion);
        }
        private void CaptureState()
        {
            // The adapter overwrites _states and returns the revision the copy belongs to.
            _capturedRevision=_adapter.CopyEntityStates(_states);
            if(_capturedRevision<0)throw new InvalidOperationException("The authoritative replication revision is invalid.");
        }
    }
    /// <summary>
    /// Pairs a command result envelope with the participant it is addressed to. Only this assembly
    /// can construct it.
    /// </summary>
    public sealed class AuthoritativeCommandResolution
    {
        internal AuthoritativeCommandResolution(AuthorizedParticipant recipient,CommandResultEnvelope result)
        {
            Recipient=recipient;
            Result=result;
        }
        public AuthorizedParticipant Recipient{get;}
        public CommandResultEnvelope Result{get;}
    }
    public sealed class AuthoritativeWorldEvent
    {
        /// <summary>
        /// Null subject or detail is stored as an empty string, so readers never see null.
        /// </summary>
        internal AuthoritativeWorldEvent(long sequence,long simulationTick,AuthoritativeWorldEventKind kind,int factionId,string subject,string detail)
        {
            Sequence=sequence;
            SimulationTick=simulationTick;
            Kind=kind;
            FactionId=factionId;
            Subject=subject??string.Empty;
            Detail=detail??string.Empty;
        }
        public long Sequence{get;}
        public long SimulationTick{get;}
        public AuthoritativeWorldEventKind Kind{get;}
        public int FactionId{get;}
        public string Subject{get;}
        public string Detail{get;}
    }
}
