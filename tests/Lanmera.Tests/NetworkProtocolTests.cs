/*
 * Checks the networking protocol pieces in memory, with no processes or transport. It covers join
 * approval in MultiplayerSession, the admission rate limiter, the replication cycle of baseline,
 * acknowledgement, delta and resync, the fixed-size chief input batch codec with its validator,
 * and the control datagram codec with the hub's handling of bad datagrams. In the replication test
 * a match feeds a host and a server runtime, and Deliver hands the server's packets to a client
 * runtime whose replies collect in a shared control list and are fed back by hand.
 */
using System;
using System.Collections.Generic;
using Lanmera.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Lanmera.Tests
{
    public class NetworkProtocolTests
    {
        // ---- 1. Join approval: MultiplayerSession.Join decides what ApproveConnection answers ----

        private const string ServerBuild = "build-7";

        // MultiplayerBootstrap gives the session its build, protocol and a join-code comparison; this
        // comparison throws on null, so it also shows the session never hands the validator null.
        private static MultiplayerSession NewSession() => new MultiplayerSession(
            ServerBuild, MultiplayerConfiguration.CurrentProtocolVersion, code => code.Equals("1234", StringComparison.Ordinal));

        /// <summary>
        /// The defaults pass every check, so each test changes a single field to reach a single
        /// refusal.
        /// </summary>
        private static JoinRequest Request(string name = "Ada", string code = "1234", string kind = "friends-2p",
            string token = null) => new JoinRequest
        {
            PlayerName = name, InviteCode = code, ReconnectToken = token, BuildVersion = ServerBuild,
            ProtocolVersion = MultiplayerConfiguration.CurrentProtocolVersion, RequestedSessionKind = kind,
        };

        private static void AssertRejected(JoinDecision decision, JoinRejection rejection, string reason)
        {
            Assert.False(decision.Approved);
            Assert.Equal(rejection, decision.Rejection);
            Assert.Equal(reason, decision.Reason);
        }

        [Fact]
        public void Join_RefusesBadRequests_InCheckOrder_AndLeavesTheSessionUnclaimed()
        {
            var session = NewSession();
            // A null request and a blank name give the same refusal and reason.
            AssertRejected(session.Join(1, null), JoinRejection.MalformedRequest, "Player name is required.");
            AssertRejected(session.Join(1, Request(name: "  ")), JoinRejection.MalformedRequest, "Player name is required.");
            // Protocol is judged before build, and build before the join code.
            var oldProtocol = Request(code: "0000");
            oldProtocol.ProtocolVersion = 12;
            oldProtocol.BuildVersion = "build-6";
            AssertRejected(session.Join(1, oldProtocol), JoinRejection.ProtocolMismatch,
                "Game protocol 12 does not match the server (13). Download the newest game build.");
            var noBuild = Request(code: "0000");
            noBuild.BuildVersion = null;
            AssertRejected(session.Join(1, noBuild), JoinRejection.BuildMismatch,
                "Game build (unknown) does not match the server (build-7). Download the newest game build.");
            AssertRejected(session.Join(1, Request(code: "4321")), JoinRejection.InvalidInvite, "Invite code was not accepted.");
            // A null code is refused as an invalid invite without reaching the comparison, which
            // would throw on null.
            AssertRejected(session.Join(1, Request(code: null)), JoinRejection.InvalidInvite, "Invite code was not accepted.");
            // Kinds run from solo to four players, so a five-player request is malformed.
            AssertRejected(session.Join(1, Request(kind: "friends-5p")), JoinRejection.MalformedRequest,
                "Choose a solo, 2-player, 3-player or 4-player session.");
            var badModel = Request();
            badModel.SttModelId = "no-such-model";
            AssertRejected(session.Join(1, badModel), JoinRejection.MalformedRequest, "Unknown AI model selection for stt.");

            // None of the refusals fixed the session kind, so a 3-player request still claims it.
            Assert.Equal(0, session.TargetPlayerCount);
            Assert.Equal(0, session.HumanCount);
            var first = session.Join(1, Request(kind: "friends-3p"));
            Assert.True(first.Approved);
            Assert.Equal(3, session.TargetPlayerCount);
        }

        [Fact]
        public void Join_FirstJoinLocksTheKind_OneSeatPerConnection_FullSessionRefused()
        {
            var session = NewSession();
            var ada = session.Join(1, Request("Ada"));
            Assert.True(ada.Approved);
            Assert.Equal((0, JoinAssignmentKind.Initial), (ada.FactionId, ada.AssignmentKind));
            Assert.Equal(43, ada.ReconnectToken.Length);
            // The layout follows from the two-player kind the first join locked.
            Assert.Equal("island-2p-v2", session.LayoutId);
            Assert.Equal(SessionPhase.Lobby, session.Phase);

            // Connection 1 already holds Ada's seat, so a second join on it is refused whatever it
            // asks.
            AssertRejected(session.Join(1, Request("Ada again")), JoinRejection.MalformedRequest, "Connection is already assigned.");
            AssertRejected(session.Join(2, Request("Bea", kind: "friends-3p")), JoinRejection.SessionModeMismatch,
                "This session is locked to 2 players. Select 2 players and try again.");
            var bea = session.Join(2, Request("Bea"), serverTime: 40);
            Assert.Equal(1, bea.FactionId);
            // The second join at server time 40 fills the session and sets the countdown deadline
            // at 45, five seconds later.
            Assert.Equal((SessionPhase.Countdown, 45.0), (session.Phase, session.CountdownDeadline));
            AssertRejected(session.Join(3, Request("Cy")), JoinRejection.SessionFull, "This 2-player session is full.");

            var solo = NewSession();
            Assert.True(solo.Join(1, Request(kind: "solo")).Approved);
            // A solo session becomes active on its first join with no countdown and accepts no
            // second player.
            Assert.Equal(SessionPhase.Active, solo.Phase);
            AssertRejected(solo.Join(2, Request("Bea")), JoinRejection.SessionModeMismatch,
                "This session is a solo world. It cannot be joined.");
        }

        [Fact]
        public void Join_ReconnectTokenReclaimsItsSeat_TokenlessJoinReplacesAndRevokesIt()
        {
            var session = NewSession();
            Assert.True(session.Join(1, Request("Ada"), 0).Approved);
            var bea = session.Join(2, Request("Bea"), 0);
            // Both joins were at time 0, so the deadline is 5.0 and advancing to it starts the
            // match.
            Assert.True(session.AdvanceCountdown(5.0));
            Assert.True(session.Disconnect(2, 10));
            Assert.Equal(SessionPhase.ActiveDegraded, session.Phase);

            // A new connection presenting Bea's token reclaims faction 1 with her participant id
            // and the same token.
            var back = session.Join(5, Request("Bea", token: bea.ReconnectToken));
            Assert.Equal((true, 1, JoinAssignmentKind.Reconnect), (back.Approved, back.FactionId, back.AssignmentKind));
            Assert.Equal((bea.ParticipantId, bea.ReconnectToken), (back.ParticipantId, back.ReconnectToken));

            // After the start a tokenless join takes over the departed seat with new identity.
            Assert.True(session.Disconnect(5, 20));
            var dee = session.Join(6, Request("Dee"));
            Assert.Equal((true, 1, JoinAssignmentKind.Replacement), (dee.Approved, dee.FactionId, dee.AssignmentKind));
            Assert.NotEqual(bea.ReconnectToken, dee.ReconnectToken);
            Assert.NotEqual(bea.ParticipantId, dee.ParticipantId);

            // Bea's old token no longer matches, and no token takes a seat that is still connected.
            Assert.True(session.Disconnect(6, 30));
            // The replacement revoked Bea's token, so presenting it now is treated as a tokenless
            // replacement, not a reconnect.
            Assert.Equal(JoinAssignmentKind.Replacement, session.Join(7, Request("Bea", token: bea.ReconnectToken)).AssignmentKind);
            // Dee's seat is held by connection 7, so even her valid token is refused as full.
            AssertRejected(session.Join(8, Request("Dee", token: dee.ReconnectToken)), JoinRejection.SessionFull,
                "This 2-player session is full.");
        }

        [Fact]
        public void AdmissionLimiter_TwoAttemptsPerConnectionAndThirtyInAllPerTenSeconds()
        {
            // The limits MultiplayerBootstrap's ApproveConnection checks before parsing a join request.
            var limiter = new AdmissionRateLimiter(30, 2, 10f);
            Assert.True(limiter.TryAcquire(1, 0f));
            Assert.True(limiter.TryAcquire(1, 1f));
            Assert.False(limiter.TryAcquire(1, 2f));
            Assert.True(limiter.TryAcquire(2, 2f));
            // At 9.9 s the attempts at 0 and 1 are both still inside the window, so a third is
            // refused.
            Assert.False(limiter.TryAcquire(1, 9.9f));
            // At 10 s the attempt at 0 has aged out, which leaves one in the window.
            Assert.True(limiter.TryAcquire(1, 10f));
            // At 10.5 s the attempts at 1 and 10 fill the per-connection limit again.
            Assert.False(limiter.TryAcquire(1, 10.5f));
            limiter.Forget(1);
            // Forget clears connection 1's history, so it is admitted at once.
            Assert.True(limiter.TryAcquire(1, 10.5f));

            var global = new AdmissionRateLimiter(30, 2, 10f);
            for (ulong connection = 0; connection < 30; connection++) Assert.True(global.TryAcquire(connection, 0f));
            // Thirty attempts at time 0 fill the global limit for every connection until they
            // expire at 10 s.
            Assert.False(global.TryAcquire(99, 5f));
            Assert.True(global.TryAcquire(99, 10f));
        }

        // ---- 2. Replication: baseline -> acknowledgement -> delta -> gap -> resync baseline ----

        private static ReplicationV10ClientUpdate Deliver(ReplicationV10ClientRuntime client,
            IReadOnlyList<ReplicationV10OutboundPacket> packets, List<byte[]> control)
        {
            // The update flags of every packet are ORed together, and any control replies the
            // client emits are appended to control.
            var update = ReplicationV10ClientUpdate.None;
            foreach (var packet in packets) update |= client.Receive(packet.Channel, packet.Payload, control);
            return update;
        }

        [Fact]
        public void Replication_BaselineAckDelta_AndAGapBeyondTheWindowResyncsWithANewBaseline()
        {
            const float step = 1f / 30f;
            const ulong connection = 7;
            var match = new AuthoritativeIslandMatch(2);
            var host = new AuthoritativeMatchHost(match);
            var server = new AuthoritativeReplicationV10Runtime(match, host, 2);
            var client = new ReplicationV10ClientRuntime(server.Manifest);
            var control = new List<byte[]>();

            // Registering connection 7 for faction 0 returns baseline packets, and the client
            // answers with exactly one acknowledgement.
            Assert.Equal(ReplicationV10ClientUpdate.BaselineInstalled, Deliver(client, server.RegisterPeer(connection, 0), control));
            var ack = ReplicationV10ControlCodec.Decode(Assert.Single(control));
            // The acknowledgement names the server's epoch, baseline 1 and the match's current
            // revision.
            Assert.Equal((ReplicationV10ControlKind.BaselineAcknowledgement, server.Epoch, 1UL, match.Revision),
                (ack.Kind, ack.Epoch, ack.BaselineId, ack.Revision));
            // The hub sends no delta until the acknowledgement reaches it.
            host.AdvanceFixedStep(step);
            // No delta is built while the baseline is unacknowledged, even though the match
            // advanced.
            Assert.Empty(server.BuildStateDeltas());
            Assert.Empty(server.ReceiveControl(connection, control[0]));
            Assert.True(server.IsBaselineAcknowledged(connection));

            // Clearing control leaves only new replies for the next checks.
            control.Clear();
            host.AdvanceFixedStep(step);
            Assert.Equal(ReplicationV10ClientUpdate.ReliableStateAdvanced, Deliver(client, server.BuildStateDeltas(), control));
            Assert.Equal(match.Revision, client.Snapshot.Revision);
            Assert.Empty(control);

            // 64 lost deltas put the next one past the client's 64-revision window.
            long applied = client.Snapshot.Revision;
            IReadOnlyList<ReplicationV10OutboundPacket> late = null;
            // Runs 65 steps but keeps only the last step's packets, so the 64 before are never
            // delivered.
            for (int lost = 0; lost <= 64; lost++)
            {
                host.AdvanceFixedStep(step);
                late = server.BuildStateDeltas();
            }
            // The client applies nothing, stays at its last revision and asks for a resync of
            // baseline 1 because the revision window was exceeded.
            Assert.Equal(ReplicationV10ClientUpdate.None, Deliver(client, late, control));
            Assert.Equal(applied, client.Snapshot.Revision);
            var request = ReplicationV10ControlCodec.Decode(Assert.Single(control));
            Assert.Equal((ReplicationV10ControlKind.ResyncRequest, 1UL, ReplicationV10ResyncReason.RevisionWindowExceeded),
                (request.Kind, request.BaselineId, request.Reason));

            var rebuild = server.ReceiveControl(connection, control[0]);
            Assert.NotEmpty(rebuild);
            Assert.All(rebuild, packet => Assert.Equal(ReplicationV10TransportChannel.Baseline, packet.Channel));
            // The server answers the resync with baseline packets only and treats the peer as
            // unacknowledged again.
            Assert.False(server.IsBaselineAcknowledged(connection));
            control.Clear();
            Assert.Equal(ReplicationV10ClientUpdate.ReliableStateAdvanced, Deliver(client, rebuild, control));
            // The client installs baseline 2 and clears its resync need, catching up to the
            // match's revision.
            Assert.Equal((2UL, false), (client.Peer.InstalledBaselineId, client.Peer.NeedsResync));
            Assert.Equal(match.Revision, client.Snapshot.Revision);
            Assert.Equal(2UL, ReplicationV10ControlCodec.Decode(Assert.Single(control)).BaselineId);
            Assert.Empty(server.ReceiveControl(connection, control[0]));
            Assert.True(server.IsBaselineAcknowledged(connection));
        }

        // ---- 3. Chief input batch codec ----

        [Fact]
        public void ChiefInputBatch_RoundTripsQuantized_InAFixed120Bytes()
        {
            var batch = new ChiefInputBatch();
            // Inputs are given newest first, and decoding keeps that order with slot 0 the newest.
            batch.Set(
                new ChiefInputCommand { Sequence = 9, FixedTick = 120, Axes = new Vector2(0.7071f, 0.7071f),
                    Flags = ChiefInputFlags.Sprint | ChiefInputFlags.Jump, Yaw = 450f, Pitch = 45.678f },
                new ChiefInputCommand { Sequence = 8, FixedTick = 119, Axes = new Vector2(0f, -1f), Yaw = -90f, Pitch = 120f },
                new ChiefInputCommand { Sequence = 7, FixedTick = 118, Axes = new Vector2(3f, 0f), Pitch = -200f });

            var payload = ChiefInputBatchCodec.Encode(batch);
            // Three inputs still encode to 120 bytes because the batch has a fixed size.
            Assert.Equal(120, payload.Length);
            var decoded = new ChiefInputBatch();
            // The reader uses a temporary allocation and is disposed once decoding is done.
            var reader = new FastBufferReader(payload, Allocator.Temp);
            Assert.True(ChiefInputBatchCodec.HasExactPayloadLength(reader));
            ChiefInputBatchCodec.ReadInto(ref reader, decoded);
            reader.Dispose();

            var newest = decoded.Inputs[0];
            Assert.Equal((9u, 120u, ChiefInputFlags.Sprint | ChiefInputFlags.Jump), (newest.Sequence, newest.FixedTick, newest.Flags));
            // The quantized diagonal (90/127 each way) is pulled back inside the unit circle, so the
            // validator accepts it.
            Assert.Equal(newest.Axes.x, newest.Axes.y);
            Assert.InRange(newest.Axes.sqrMagnitude, 0.999f, 1f);
            Assert.Equal(ChiefInputRejection.None, new ChiefInputValidator().Validate(newest, 120, default));
            // A yaw of 450 wraps to 90, and -90 becomes 270 below.
            Assert.Equal(90f, newest.Yaw, 2);
            // The pitch comes back within a 3-decimal tolerance of 45.68, so it is stored in
            // hundredths.
            Assert.Equal(45.68f, newest.Pitch, 3);
            var previous = decoded.Inputs[1];
            Assert.Equal((0f, -1f), (previous.Axes.x, previous.Axes.y));
            Assert.Equal(270f, previous.Yaw, 2);
            // Pitch is clamped to plus or minus 89, so 120 becomes 89 and -200 becomes -89.
            Assert.Equal(89f, previous.Pitch);
            var oldest = decoded.Inputs[2];
            // The out-of-range axis value 3 comes back as 1.
            Assert.Equal((7u, 1f, -89f), (oldest.Sequence, oldest.Axes.x, oldest.Pitch));
            // Slots that were never set decode with sequence 0.
            for (int slot = 3; slot < ChiefInputBatch.InputCount; slot++) Assert.Equal(0u, decoded.Inputs[slot].Sequence);
        }

        [Fact]
        public void ChiefInputBatch_BadPayloads_AreRefusedByLengthOrByTheValidator()
        {
            Assert.Throws<ArgumentNullException>(() => ChiefInputBatchCodec.Encode(null));
            // Only exactly 120 bytes pass the length check, so one byte short or long is refused.
            foreach (var length in new[] { 119, 121 })
                Assert.False(ChiefInputBatchCodec.HasExactPayloadLength(new FastBufferReader(new byte[length], Allocator.Temp)));

            var batch = new ChiefInputBatch();
            // The honest input is copied into three slots, giving the raw bytes a valid base to
            // tamper with.
            var honest = new ChiefInputCommand { Sequence = 5, FixedTick = 60 };
            batch.Set(honest, honest, honest);
            var payload = ChiefInputBatchCodec.Encode(batch);
            payload[8] = 127;   // slot 0 raw axes (1, 1): beyond the honest rounding, so left unnormalized
            payload[9] = 127;
            payload[15 + 10] = 4; // slot 1 flags: a bit beyond Sprint | Jump
            var decoded = new ChiefInputBatch();
            var reader = new FastBufferReader(payload, Allocator.Temp);
            ChiefInputBatchCodec.ReadInto(ref reader, decoded);
            reader.Dispose();

            // The codec decodes the tampered axes unchanged, as (1, 1) with squared length 2, and
            // leaves refusal to the validator.
            Assert.Equal(2f, decoded.Inputs[0].Axes.sqrMagnitude, 4);
            Assert.Equal(ChiefInputRejection.AxesNotNormalized, new ChiefInputValidator().Validate(decoded.Inputs[0], 60, default));
            // In both validations the tick passed matches the command's own FixedTick of 60, so
            // only the axes or flags cause the refusal.
            Assert.Equal(ChiefInputRejection.InvalidFlags, new ChiefInputValidator().Validate(decoded.Inputs[1], 60, default));
        }

        // ---- 4. Control codec bad input, and the hub ignoring it ----

        private static byte[] With(byte[] payload, int index, byte value)
        {
            // Each variant works on a copy, so every malformed datagram differs from the valid
            // acknowledgement in one place only.
            var copy = (byte[])payload.Clone();
            copy[index] = value;
            return copy;
        }

        private static byte[] Zeroed(byte[] payload, int index, int count)
        {
            var copy = (byte[])payload.Clone();
            Array.Clear(copy, index, count);
            return copy;
        }

        [Fact]
        public void ControlCodec_RejectsMalformedDatagrams_AndTheHubIgnoresThemAndKeepsServing()
        {
            const ulong epoch = 5;
            var ack = ReplicationV10ControlCodec.EncodeAcknowledgement(new ReplicationV10BaselineAck(epoch, 1, 3, 0xABCDu));
            var resync = ReplicationV10ControlCodec.EncodeResync(epoch, 1, ReplicationV10ResyncReason.RevisionGap);
            // The acknowledgement is 35 bytes, so removing the last byte or adding one gives the
            // truncated and oversized cases.
            Assert.Equal(35, ack.Length);
            var decodedAck = ReplicationV10ControlCodec.Decode(ack);
            Assert.Equal((ReplicationV10ControlKind.BaselineAcknowledgement, epoch, 1UL, 3L, 0xABCDu, ReplicationV10ResyncReason.None),
                (decodedAck.Kind, decodedAck.Epoch, decodedAck.BaselineId, decodedAck.Revision, decodedAck.Checksum, decodedAck.Reason));
            Assert.Equal(ReplicationV10ResyncReason.RevisionGap, ReplicationV10ControlCodec.Decode(resync).Reason);

            // A null datagram throws ArgumentNullException, while every malformed byte array below
            // throws FormatException.
            Assert.Throws<ArgumentNullException>(() => ReplicationV10ControlCodec.Decode(null));
            var malformed = new[]
            {
                ack[..34],                                                   // truncated
                [.. ack, 0],                                                 // oversized
                With(ack, 0, 0x00),                                          // wrong magic
                With(ack, 4, (byte)(ReplicationV10Codec.ProtocolVersion + 1)), // wrong protocol version
                With(ack, 5, 0), With(ack, 5, 3),                            // unknown kinds
                Zeroed(ack, 6, 8),                                           // epoch 0
                Zeroed(ack, 14, 8),                                          // acknowledgement of baseline 0
                With(ack, 29, 0x80),                                         // negative revision
                With(ack, 34, 1),                                            // acknowledgement carrying a reason
                With(resync, 22, 1), With(resync, 30, 1),                    // resync with revision or checksum
                With(resync, 34, 0), With(resync, 34, 5),                    // resync without a known reason
            };
            foreach (var payload in malformed)
                Assert.Throws<FormatException>(() => ReplicationV10ControlCodec.Decode(payload));

            var states = Array.Empty<ReplicationV10EntityState>();
            var hub = new ReplicationV10ServerHub(epoch, 1);
            // The hub registers peer 1 with a baseline even when there are no entity states.
            Assert.NotEmpty(hub.Register(1, 0, 0, states));
            Assert.Empty(hub.ReceiveControl(1, null, 0, states));
            // Neither null nor malformed control input makes the hub throw or send anything.
            foreach (var payload in malformed) Assert.Empty(hub.ReceiveControl(1, payload, 0, states));
            // A well-formed request from another epoch is ignored as well.
            Assert.Empty(hub.ReceiveControl(1, ReplicationV10ControlCodec.EncodeResync(epoch + 1, 1, ReplicationV10ResyncReason.RevisionGap), 0, states));
            // The valid resync from the same epoch still gets a fresh baseline after all the bad
            // input.
            var rebuilt = hub.ReceiveControl(1, resync, 0, states);
            Assert.NotEmpty(rebuilt);
            Assert.All(rebuilt, packet => Assert.Equal(ReplicationV10TransportChannel.Baseline, packet.Channel));
            Assert.True(hub.TryGetPeer(1, out var peer));
            // The baseline id moves from 1 to 2 only on the valid resync, showing the bad
            // datagrams changed nothing.
            Assert.Equal(2UL, peer.BaselineId);
        }
    }
}
