/*
 * Client side of an authoritative session: it connects asynchronously with a join request, submits
 * commands for a ticket and raw chief input batches, and disconnects with a reason. Events deliver
 * match snapshots, motion batches, world events, resolved commands and connection state changes,
 * while State, Descriptor and ReplicationPeer expose the current connection, session and
 * replication client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanmera.Networking
{
    public interface IAuthoritativeSessionClient
    {
        SessionConnectionState State { get; }
        AuthoritativeSessionDescriptor Descriptor { get; }
        ReplicationV10ClientPeer ReplicationPeer { get; }

        Task<SessionJoinResult> ConnectAsync(JoinRequest request, CancellationToken ct);
        CommandTicket Submit(GameCommandEnvelope command);
        void SubmitChiefInput(byte[] chiefInputBatchPayload);
        Task DisconnectAsync(DisconnectReason reason, CancellationToken ct);

        event Action<IslandMatchSnapshot> StateReceived;
        event Action<MotionRecordBatch> MotionBatchReceived;
        event Action<AuthoritativeEventEnvelope> EventReceived;
        event Action<CommandResultEnvelope> CommandResolved;
        event Action<SessionConnectionState> StateChanged;
    }
}
