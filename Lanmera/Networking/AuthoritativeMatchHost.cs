/*
 * Gates player commands and chief-input batches for one authoritative island match, and advances
 * that match in fixed steps. Submit runs a fixed chain of checks: sender slot, envelope shape,
 * sequence, protocol, epoch and the session gate. It then consults a per-lease history holding
 * cached results, the last accepted sequence and accepted-command timestamps, executes the command
 * on the match and caches the outcome. Chief input takes a separate path into the chief-input
 * runtime, which AdvanceFixedStep drains before advancing the match each tick. Releasing a lease
 * drops its history, so a returning participant starts with fresh sequence and rate state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lanmera.Networking
{
    /// <summary>
    /// Per-participant command gate: checks authorization, shape, protocol and epoch, replays
    /// cached results, rejects stale sequences and limits accepted commands to 20 per rolling
    /// second.
    /// </summary>
    public sealed class AuthoritativeMatchHost : IAuthoritativeMatchHost
    {
        /// <summary>
        /// Read by Submit together with CommandWindowSeconds; the window compares values from
        /// _monotonicSeconds, so an injected clock must report seconds on the same scale.
        /// </summary>
        private const int CommandLimitPerWindow = 20;
        private const double CommandWindowSeconds = 1.0;

        /// <summary>
        /// The match owns game state, epoch, layout and revision; the host only gates access to it
        /// and never replaces it after construction.
        /// </summary>
        private readonly AuthoritativeIslandMatch _match;
        /// <summary>
        /// Checked on every Submit after the protocol and epoch checks; when it returns false the
        /// command is rejected before any participant history is created.
        /// </summary>
        private readonly Func<bool> _commandsAllowed;
        /// <summary>
        /// Gates both chief-input admission and AdvanceFixedStep: while false, incoming batches are
        /// dropped and the simulation tick does not move.
        /// </summary>
        private readonly Func<bool> _chiefMovementAllowed;
        /// <summary>
        /// Passed as the second argument of _match.Advance on each step.
        /// </summary>
        private readonly Func<bool> _simulationAllowed;
        /// <summary>
        /// Maximum cached results per lease; the constructor rejects zero or negative values, so
        /// Cache always keeps at least the latest result.
        /// </summary>
        private readonly int _duplicateCacheLimit;
        /// <summary>
        /// Clock for the rate window; it can be injected so tests control time, and it defaults to
        /// DefaultMonotonicSeconds.
        /// </summary>
        private readonly Func<double> _monotonicSeconds;
        /// <summary>
        /// One history per lease key; entries are created lazily by HistoryFor and removed only by
        /// the release and reset methods.
        /// </summary>
        private readonly Dictionary<ParticipantLeaseKey, ParticipantHistory> _participantHistory
            = new Dictionary<ParticipantLeaseKey, ParticipantHistory>();
        /// <summary>
        /// Shared by the enqueue, step and motion-frame paths: it holds pending chief input,
        /// acknowledgements and input deficits per faction.
        /// </summary>
        private readonly AuthoritativeChiefInputRuntime _chiefInputs;
        /// <summary>
        /// Scratch array reused across PopulateMotionFrame calls instead of allocating one per
        /// frame.
        /// </summary>
        private readonly uint[] _motionAcknowledgements = new uint[4];
        /// <summary>
        /// Decode target reused by SubmitChiefInput; its contents are valid only until the next
        /// call.
        /// </summary>
        private readonly ChiefInputBatch _chiefInputBatch = new ChiefInputBatch();
        /// <summary>
        /// Optional and may be null; it is passed unchanged to StepMatch on each tick, as is the
        /// observer below.
        /// </summary>
        private readonly IAuthoritativeChiefStepEnvironment _chiefStepEnvironment;
        private readonly IAuthoritativeChiefInputObserver _chiefInputObserver;

        /// <summary>
        /// Derives the session kind and human slot count from the match's layout id, so a null
        /// match or an unrecognized layout throws before the main constructor runs.
        /// </summary>
        public AuthoritativeMatchHost(
            AuthoritativeIslandMatch match,
            Func<bool> commandsAllowed = null,
            int duplicateCacheLimit = 256,
            Func<double> monotonicSeconds = null,
            AuthoritativeChiefInputRuntime chiefInputs = null,
            Func<bool> chiefMovementAllowed = null,
            IAuthoritativeChiefStepEnvironment chiefStepEnvironment = null,
            IAuthoritativeChiefInputObserver chiefInputObserver = null,
            Func<bool> simulationAllowed = null)
            : this(
                match,
                SessionKindForLayout(match),
                HumanSlotCountForLayout(match),
                commandsAllowed,
                duplicateCacheLimit,
                monotonicSeconds,
                chiefInputs,
                chiefMovementAllowed,
                chiefStepEnvironment,
                chiefInputObserver,
                simulationAllowed)
        {
        }

        /// <summary>
        /// The kind must map to the match's layout, and humanSlotCount must equal that kind's
        /// target player count, so a caller cannot pick an arbitrary slot count.
        /// </summary>
        public AuthoritativeMatchHost(
            AuthoritativeIslandMatch match,
            SessionKind sessionKind,
            int humanSlotCount,
            Func<bool> commandsAllowed = null,
            int duplicateCacheLimit = 256,
            Func<double> monotonicSeconds = null,
            AuthoritativeChiefInputRuntime chiefInputs = null,
            Func<bool> chiefMovementAllowed = null,
            IAuthoritativeChiefStepEnvironment chiefStepEnvironment = null,
            IAuthoritativeChiefInputObserver chiefInputObserver = null,
            Func<bool> simulationAllowed = null)
        {
            _match = match ?? throw new ArgumentNullException(nameof(match));
            // A limit of zero would make Cache evict each result as soon as it is stored, which
            // would leave nothing to replay.
            if (duplicateCacheLimit <= 0)
                throw new ArgumentOutOfRangeException(nameof(duplicateCacheLimit));
            // Runs before Kind and HumanSlotCount are assigned, so a mismatched shape throws and
            // no host is created.
            ValidateSessionShape(_match, sessionKind, humanSlotCount);
            Kind = sessionKind;
            HumanSlotCount = humanSlotCount;

            // Missing predicates default to always-true, so a host built with only a match accepts
            // commands and moves chiefs immediately.
            _commandsAllowed = commandsAllowed ?? (() => true);
            _chiefMovementAllowed = chiefMovementAllowed ?? (() => true);
            // Without its own predicate, simulation follows the command gate rather than
            // defaulting to always on.
            _simulationAllowed = simulationAllowed ?? _commandsAllowed;
            _duplicateCacheLimit = duplicateCacheLimit;
            _monotonicSeconds = monotonicSeconds ?? DefaultMonotonicSeconds;
            _chiefInputs = chiefInputs ?? new AuthoritativeChiefInputRuntime();
            _chiefStepEnvironment = chiefStepEnvironment;
            _chiefInputObserver = chiefInputObserver;
        }

        public string MatchEpoch
        {
            get { return _match.MatchEpoch; }
        }

        public string LayoutId
        {
            get { return _match.LayoutId; }
        }

        /// <summary>
        /// Fixed at construction, after it and HumanSlotCount were checked against the match
        /// layout.
        /// </summary>
        public SessionKind Kind { get; }

        /// <summary>
        /// Factions numbered from 0 up to this count may submit commands or chief input; validation
        /// keeps it at most FactionCount.
        /// </summary>
        public int HumanSlotCount { get; }

        public int FactionCount
        {
            get { return _match.PlayerCount; }
        }

        /// <summary>
        /// Starts at 0, and only AdvanceFixedStep increments it; accepted and rejected results are
        /// stamped with its current value.
        /// </summary>
        public long SimulationTick { get; private set; }

        /// <summary>
        /// Set only when a step throws and never cleared, so a faulted host has to be replaced.
        /// </summary>
        public bool IsFaulted { get; private set; }

        /// <summary>
        /// Counts lease histories, including those created for senders whose commands were rejected
        /// after the session gate.
        /// </summary>
        public int ParticipantCommandLeaseCount
        {
            get { return _participantHistory.Count; }
        }

        public int RetainedCommandRequestCount
        {
            get
            {
                // Bounded by leases times _duplicateCacheLimit, for example 3 leases at 256 each
                // give 768; checked arithmetic throws on int overflow instead of wrapping.
                int count = 0;
                foreach (ParticipantHistory history in _participantHistory.Values)
                {
                    count = checked(count + history.CachedResults.Count);
                }

                return count;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is reported; for example, an
        /// unauthorized sender with a stale epoch gets not_authorized. Every path returns a new
        /// envelope, never the cached instance.
        /// </summary>
        public CommandResultEnvelope Submit(
            AuthorizedParticipant sender,
            GameCommandEnvelope command)
        {
            // Only factions below HumanSlotCount may submit; factions from HumanSlotCount up to
            // FactionCount have no human sender.
            if (sender == null || sender.FactionId < 0 || sender.FactionId >= HumanSlotCount)
            {
                return Reject(command, CommandAuthorizationResult.UnknownConnection, "not_authorized");
            }

            // Length caps bound the request id, verb and argument payload before anything is
            // cached or executed.
            if (command == null
                || string.IsNullOrWhiteSpace(command.RequestId)
                || command.RequestId.Length > 64
                || string.IsNullOrWhiteSpace(command.Verb)
                || command.Verb.Length > 64
                || (command.ArgumentsJson != null && command.ArgumentsJson.Length > 4096))
            {
                return Reject(command, CommandAuthorizationResult.Malformed, "invalid_arguments");
            }

            // LastAcceptedSequence starts at 0, so sequence 0 would fail the strictly-increasing
            // test anyway; rejecting it here gives it a distinct code.
            if (command.ClientSequence == 0)
                return Reject(command, CommandAuthorizationResult.Malformed, "invalid_sequence");

            // Must match the protocol version checked by ReplicationV10Manifest.IsValid.
            if (command.ProtocolVersion != MultiplayerConfiguration.CurrentProtocolVersion)
                return Reject(
                    command,
                    "ProtocolMismatch",
                    "protocol_mismatch");

            // Ordinal, case-sensitive comparison; a command carrying another match's epoch, or
            // none, is rejected as stale_epoch.
            if (!string.Equals(
                command.MatchEpoch,
                _match.MatchEpoch,
                StringComparison.Ordinal))
            {
                return Reject(
                    command,
                    "EpochMismatch",
                    "stale_epoch");
            }

            // Sits after the shape checks but before history lookup, so commands sent while the
            // session is inactive leave no history entry.
            if (!_commandsAllowed())
                return Reject(command, CommandAuthorizationResult.SessionNotActive, "session_not_active");

            // Looking up history creates an entry for any authorized sender, even if the command
            // is later rejected.
            ParticipantHistory history = HistoryFor(sender);
            CommandResultEnvelope cached;
            // A cached request id is checked before the sequence test, so a retry with the same id
            // and sequence gets the original result replayed; the same id with another sequence is
            // a conflict.
            if (history.CachedResults.TryGetValue(command.RequestId, out cached))
            {
                // Example: request id a accepted at sequence 5; resending a with 5 replays the
                // result with Replayed true, while resending a with 6 gets request_id_conflict.
                return cached.ClientSequence == command.ClientSequence
                    ? Copy(cached, replayed: true)
                    : Reject(command, CommandAuthorizationResult.Duplicate, "request_id_conflict");
            }

            // Sequences must strictly increase per lease; a request id evicted from the cache can
            // no longer be replayed and falls here as expired.
            if (command.ClientSequence <= history.LastAcceptedSequence)
                return Reject(command, CommandAuthorizationResult.Duplicate, "duplicate_expired");

            // The clock is read once, and that value is used both for pruning and for the new
            // timestamp.
            double now = _monotonicSeconds();
            // Timestamps at least one second old leave the window; with limit 20, a 21st accepted
            // command inside one second is rate limited.
            while (history.AcceptedAt.Count > 0
                   && now - history.AcceptedAt.Peek() >= CommandWindowSeconds)
            {
                // Timestamps are enqueued in acceptance order, so pruning from the front stops at
                // the first one still inside the window.
                history.AcceptedAt.Dequeue();
            }

            // Rejected commands are not timestamped, so only accepted commands use up the rate
            // budget.
            if (history.AcceptedAt.Count >= CommandLimitPerWindow)
                return Reject(command, CommandAuthorizationResult.RateLimited, "rate_limited");

            // The slot is taken before execution, so a command that executes with failure still
            // counts against the rate limit.
            history.AcceptedAt.Enqueue(now);

            // The verb is trimmed before execution, but the cache key is the untrimmed RequestId;
            // a null ArgumentsJson is sent as an empty JSON object.
            ServerCommandResult executed = _match.ExecuteCommand(
                sender.FactionId,
                command.Verb.Trim(),
                command.ArgumentsJson ?? "{}");

            // Accepted means the command passed the gate; Executed and RejectionCode carry the
            // match's own outcome, and ResultingRevision is read after execution.
            CommandResultEnvelope result = new CommandResultEnvelope
            {
                MatchEpoch = _match.MatchEpoch,
                RequestId = command.RequestId,
                ClientSequence = command.ClientSequence,
                Authorization = CommandAuthorizationResult.Accepted.ToString(),
                Executed = executed.Executed,
                RejectionCode = executed.Executed ? string.Empty : executed.FailureDetail ?? string.Empty,
                Report = executed.Report ?? string.Empty,
                SimulationTick = SimulationTick,
                ResultingRevision = _match.Revision
            };

            // Results are cached whether or not execution succeeded, so a retry replays the
            // failure instead of running the command again.
            Cache(history, result);
            // The caller gets a copy separate from the cached one, so changes to it do not reach
            // replays.
            return Copy(result, replayed: false);
        }

        /// <summary>
        /// Removes only the exact lease key; another generation or connection for the same
        /// participant is untouched. Returns false for null or an unknown lease.
        /// </summary>
        public bool ReleaseParticipantLease(AuthorizedParticipant participant)
        {
            return participant != null && _participantHistory.Remove(
                ParticipantLeaseKey.From(participant));
        }

        /// <summary>
        /// Drops every lease on the connection regardless of faction, participant or generation,
        /// and returns how many were removed.
        /// </summary>
        public int ReleaseParticipantLeasesForConnection(ulong connectionId)
        {
            if (_participantHistory.Count == 0)
                return 0;

            List<ParticipantLeaseKey> removed = null;
            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            foreach (ParticipantLeaseKey key in _participantHistory.Keys)
            {
                if (key.ConnectionId != connectionId)
                    continue;
                // The list is allocated only on the first match, so a connection with no leases
                // costs no allocation.
                if (removed == null)
                    removed = new List<ParticipantLeaseKey>();
                removed.Add(key);
            }

            if (removed == null)
                return 0;
            for (int i = 0; i < removed.Count; i++)
            {
                _participantHistory.Remove(removed[i]);
            }

            return removed.Count;
        }

        public void ResetParticipantLeases()
        {
            // Clears sequence, cache and rate history for all leases; chief-input state in
            // _chiefInputs is not touched.
            _participantHistory.Clear();
        }

        /// <summary>
        /// Unauthorized senders, disallowed movement and payloads that are not exactly 120 bytes
        /// are dropped silently, with nothing reported back; a decoded batch passes the same sender
        /// checks again in EnqueueChiefInput.
        /// </summary>
        public void SubmitChiefInput(
            AuthorizedParticipant sender,
            byte[] chiefInputBatchPayload)
        {
            if (sender == null
                || sender.FactionId < 0
                || sender.FactionId >= HumanSlotCount
                || !_chiefMovementAllowed()
                || chiefInputBatchPayload == null
                || chiefInputBatchPayload.Length != 120)
            {
                return;
            }

            // Allocator.Temp backs the reader, which is disposed in finally even if decoding
            // throws.
            var reader = new Unity.Netcode.FastBufferReader(
                chiefInputBatchPayload,
                Unity.Collections.Allocator.Temp);
            try
            {
                // The shared _chiefInputBatch is overwritten on every call, so this path is not
                // reentrant.
                ChiefInputBatchCodec.ReadInto(ref reader, _chiefInputBatch);
            }
            finally
            {
                reader.Dispose();
            }

            // The admitted count and admission detail are discarded on this path.
            EnqueueChiefInput(sender, _chiefInputBatch);
        }

        /// <summary>
        /// Overload that discards the admission detail.
        /// </summary>
        public int EnqueueChiefInput(
            AuthorizedParticipant sender,
            ChiefInputBatch batch)
        {
            return EnqueueChiefInput(
                sender,
                batch,
                out ChiefInputBatchAdmission unused);
        }

        /// <summary>
        /// Returns 0 with a default admission when the sender or the movement gate rejects the
        /// batch; otherwise the count and admission come from EnqueueRecoveredBatch for the
        /// sender's faction.
        /// </summary>
        public int EnqueueChiefInput(
            AuthorizedParticipant sender,
            ChiefInputBatch batch,
            out ChiefInputBatchAdmission admission)
        {
            if (sender == null
                || sender.FactionId < 0
                || sender.FactionId >= HumanSlotCount
                || !_chiefMovementAllowed()
                || batch == null)
            {
                admission = default;
                return 0;
            }

            return _chiefInputs.EnqueueRecoveredBatch(
                sender.FactionId,
                batch,
                out admission);
        }

        /// <summary>
        /// Out-of-range faction ids are ignored rather than thrown on, like the silent rejection in
        /// the chief-input paths.
        /// </summary>
        public void ResetChiefInputStream(int factionId)
        {
            if (factionId < 0 || factionId >= HumanSlotCount)
                return;
            _chiefInputs.ResetFaction(factionId);
        }

        /// <summary>
        /// Resets both the match's chiefs and the pending runtime input; participant command
        /// histories and SimulationTick are left as they are.
        /// </summary>
        public void ResetChiefsForMatchStart()
        {
            _match.ResetChiefsForMatchStart();
            _chiefInputs.ClearPendingForMatchStart();
        }

        /// <summary>
        /// Public entry point without a post-movement callback.
        /// </summary>
        public void AdvanceFixedStep(float seconds)
        {
            AdvanceFixedStep(seconds, afterChiefMovement: null);
        }

        /// <summary>
        /// A faulted host or a wrong step size throws before any state changes, so SimulationTick
        /// stays put in those cases.
        /// </summary>
        internal void AdvanceFixedStep(
            float seconds,
            Action<long> afterChiefMovement)
        {
            if (IsFaulted)
            {
                throw new InvalidOperationException("The authoritative match host is faulted and cannot continue.");
            }

            // Only a 1/30 s step is accepted, within 1e-6 seconds of float tolerance.
            const float fixedStep = 1f / 30f;
            // Example: 0.0333333 passes because it is within 1e-6 of 1/30, while 1/60 or NaN
            // throws.
            if (!float.IsFinite(seconds)
                || Math.Abs(seconds - fixedStep) > 0.000001f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(seconds),
                    string.Format(
                        "Authoritative fixed steps must be exactly {0} seconds.",
                        fixedStep));
            }

            // While chief movement is disallowed the tick does not advance and the match is not
            // advanced either.
            if (!_chiefMovementAllowed())
            {
                return;
            }

            // The tick is incremented before stepping, so the first step runs as tick 1.
            SimulationTick = checked(SimulationTick + 1);
            // The checked increment sits outside the try, so overflow throws without faulting; if
            // a step inside throws, the tick has already advanced.
            try
            {
                _chiefInputs.StepMatch(
                    _match,
                    SimulationTick,
                    _chiefStepEnvironment,
                    _chiefInputObserver);
                // The callback receives the same tick number that StepMatch used.
                afterChiefMovement?.Invoke(SimulationTick);
                // Chief input is applied and the callback is run before the match advances for the
                // same tick.
                _match.Advance(seconds, _simulationAllowed());
            }
            catch
            {
                // Any exception leaves the host faulted permanently; every later step throws,
                // because partial state may already be applied.
                IsFaulted = true;
                throw;
            }
        }

        /// <summary>
        /// Fills the caller's frame in place and returns it; the sequence, tick and server time
        /// come from the caller, not from SimulationTick.
        /// </summary>
        public MotionFrame PopulateMotionFrame(
            MotionFrame frame,
            ulong sequence,
            long simulationTick,
            double serverTime)
        {
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));

            // Acknowledgements go into a reused four-slot buffer, matching the faction limit of
            // four.
            _chiefInputs.CopyAcknowledgementsTo(_motionAcknowledgements);
            _match.CopyMotionState(frame, _motionAcknowledgements);
            // The loop bound comes from the frame's array, not from FactionCount or
            // HumanSlotCount.
            for (int i = 0; i < frame.InputDeficitTicks.Length; i++)
            {
                // The deficit count is narrowed to a byte; values above 255 wrap.
                frame.InputDeficitTicks[i] = (byte)_chiefInputs.InputDeficitTicks(i);
            }
            frame.Sequence = sequence;
            frame.SimulationTick = simulationTick;
            frame.ServerTime = serverTime;
            return frame;
        }

        /// <summary>
        /// Maps the four known layout ids to session kinds by ordinal comparison; any other id
        /// throws an ArgumentException that names it.
        /// </summary>
        private static SessionKind SessionKindForLayout(AuthoritativeIslandMatch match)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));

            if (string.Equals(match.LayoutId, "island-solo-v1", StringComparison.Ordinal))
                return SessionKind.Solo;
            if (string.Equals(match.LayoutId, "island-3p-v2", StringComparison.Ordinal))
                return SessionKind.Friends3P;
            if (string.Equals(match.LayoutId, "island-4p-v1", StringComparison.Ordinal))
                return SessionKind.Friends4P;
            if (string.Equals(match.LayoutId, "island-2p-v2", StringComparison.Ordinal))
                return SessionKind.Friends2P;

            throw new ArgumentException(
                "Unknown authoritative layout '" + match.LayoutId + "'.",
                nameof(match));
        }

        /// <summary>
        /// Used only by the layout-derived constructor, so its slot count matches the kind's target
        /// by construction; the layout and faction-count checks still apply.
        /// </summary>
        private static int HumanSlotCountForLayout(AuthoritativeIslandMatch match)
        {
            return SessionKinds.TargetPlayerCount(SessionKindForLayout(match));
        }

        /// <summary>
        /// Checks run in order: the layout matches the kind, the slot count equals the kind's
        /// target, and the slot count does not exceed the match's factions. For example, a match
        /// with 3 factions under a kind targeting 4 fails the last check.
        /// </summary>
        private static void ValidateSessionShape(
            AuthoritativeIslandMatch match,
            SessionKind sessionKind,
            int humanSlotCount)
        {
            string expectedLayout = SessionKinds.LayoutId(sessionKind);
            if (!string.Equals(match.LayoutId, expectedLayout, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Session kind " + SessionKinds.WireName(sessionKind) +
                    " requires layout '" + expectedLayout + "', not '" +
                    match.LayoutId + "'.",
                    nameof(sessionKind));
            }

            int expectedHumans = SessionKinds.TargetPlayerCount(sessionKind);
            if (humanSlotCount != expectedHumans)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(humanSlotCount),
                    "Session kind " + SessionKinds.WireName(sessionKind) +
                    " requires " + expectedHumans.ToString() +
                    " human slot(s), not " + humanSlotCount.ToString() + ".");
            }

            if (humanSlotCount > match.PlayerCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(humanSlotCount),
                    "Human slot count cannot exceed authoritative faction count.");
            }
        }

        /// <summary>
        /// Looks up or creates the lease history; Submit reaches it only after the session gate
        /// passes.
        /// </summary>
        private ParticipantHistory HistoryFor(AuthorizedParticipant sender)
        {
            ParticipantLeaseKey key = ParticipantLeaseKey.From(sender);
            ParticipantHistory history;
            if (!_participantHistory.TryGetValue(key, out history))
            {
                history = new ParticipantHistory();
                _participantHistory.Add(key, history);
            }

            return history;
        }

        /// <summary>
        /// Submit returns early on a cached id, so an id is never enqueued twice while cached.
        /// Example with limit 2: after a, b and c, CacheOrder holds three ids, so a is evicted; b
        /// and c stay replayable, and a later a is answered as duplicate_expired.
        /// </summary>
        private void Cache(ParticipantHistory history, CommandResultEnvelope envelope)
        {
            // A copy is stored so the returned envelope cannot change what later replays see.
            history.CachedResults[envelope.RequestId] = Copy(envelope, replayed: false);
            history.CacheOrder.Enqueue(envelope.RequestId);
            // Cache is only called for accepted commands, so only they advance
            // LastAcceptedSequence.
            history.LastAcceptedSequence = envelope.ClientSequence;
            // Oldest request ids are evicted first once more than the limit are held; CacheOrder
            // and CachedResults stay the same length.
            if (history.CacheOrder.Count > _duplicateCacheLimit)
                history.CachedResults.Remove(history.CacheOrder.Dequeue());
        }

        /// <summary>
        /// Enum overload; the string overload also serves ProtocolMismatch and EpochMismatch, which
        /// are passed as plain strings.
        /// </summary>
        private CommandResultEnvelope Reject(
            GameCommandEnvelope command,
            CommandAuthorizationResult authorization,
            string rejectionCode)
        {
            return Reject(command, authorization.ToString(), rejectionCode);
        }

        /// <summary>
        /// A null command or request id is tolerated and filled with an empty string and sequence
        /// 0; ResultingRevision keeps its default.
        /// </summary>
        private CommandResultEnvelope Reject(
            GameCommandEnvelope command,
            string authorization,
            string rejectionCode)
        {
            return new CommandResultEnvelope
            {
                MatchEpoch = _match.MatchEpoch,
                RequestId = command != null ? command.RequestId ?? string.Empty : string.Empty,
                ClientSequence = command != null ? command.ClientSequence : 0,
                Authorization = authorization,
                Executed = false,
                RejectionCode = rejectionCode,
                Report = string.Empty,
                SimulationTick = SimulationTick
            };
        }

        /// <summary>
        /// Copies every field and changes only Replayed; a field added to CommandResultEnvelope has
        /// to be added here, or replays will lose it.
        /// </summary>
        private static CommandResultEnvelope Copy(CommandResultEnvelope source, bool replayed)
        {
            return new CommandResultEnvelope
            {
                MatchEpoch = source.MatchEpoch,
                RequestId = source.RequestId,
                ClientSequence = source.ClientSequence,
                Authorization = source.Authorization,
                Executed = source.Executed,
                RejectionCode = source.RejectionCode,
                Report = source.Report,
                SimulationTick = source.SimulationTick,
                ResultingRevision = source.ResultingRevision,
                Replayed = replayed
            };
        }

        private static double DefaultMonotonicSeconds()
        {
            // Stopwatch ticks divided by their frequency give seconds from a monotonic source that
            // does not follow wall-clock changes.
            return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        }

        /// <summary>
        /// Mutable per-lease state touched only by Submit and Cache: the highest accepted sequence,
        /// cached results keyed ordinally by request id, their insertion order for eviction, and
        /// timestamps of accepted commands.
        /// </summary>
        private sealed class ParticipantHistory
        {
            /// <summary>
            /// Starts at 0, which is why sequence 0 can never be accepted.
            /// </summary>
            public uint LastAcceptedSequence;
            public readonly Dictionary<string, CommandResultEnvelope> CachedResults
                = new Dictionary<string, CommandResultEnvelope>(StringComparer.Ordinal);
            public readonly Queue<string> CacheOrder = new Queue<string>();
            public readonly Queue<double> AcceptedAt = new Queue<double>();
        }

        /// <summary>
        /// A lease is identified by faction, participant, connection and lease generation together;
        /// a new generation or connection starts with an empty history.
        /// </summary>
        private readonly struct ParticipantLeaseKey : IEquatable<ParticipantLeaseKey>
        {
            /// <summary>
            /// Private, so keys are built only through From.
            /// </summary>
            private ParticipantLeaseKey(
                int factionId,
                string participantId,
                ulong connectionId,
                uint leaseGeneration)
            {
                FactionId = factionId;
                ParticipantId = participantId;
                ConnectionId = connectionId;
                LeaseGeneration = leaseGeneration;
            }

            public int FactionId { get; }

            public string ParticipantId { get; }

            public ulong ConnectionId { get; }

            public uint LeaseGeneration { get; }

            /// <summary>
            /// A null participant id becomes an empty string, so equality and hashing never see
            /// null; a null participant is not handled here, which is why callers check for null
            /// first.
            /// </summary>
            public static ParticipantLeaseKey From(AuthorizedParticipant participant)
            {
                return new ParticipantLeaseKey(
                    participant.FactionId,
                    participant.ParticipantId ?? string.Empty,
                    participant.ConnectionId,
                    participant.LeaseGeneration);
            }

            public bool Equals(ParticipantLeaseKey other)
            {
                return FactionId == other.FactionId
                    && ConnectionId == other.ConnectionId
                    && LeaseGeneration == other.LeaseGeneration
                    && string.Equals(
                        ParticipantId,
                        other.ParticipantId,
                        StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is ParticipantLeaseKey key && Equals(key);
            }

            /// <summary>
            /// Multiply-by-397 and XOR wrap inside unchecked instead of throwing, and the ordinal
            /// string hash matches the ordinal comparison in Equals.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = FactionId;
                    hash = hash * 397
                        ^ StringComparer.Ordinal.GetHashCode(ParticipantId);
                    hash = hash * 397 ^ ConnectionId.GetHashCode();
                    return (hash * 397) ^ (int)LeaseGeneration;
                }
            }
        }
    }
}
