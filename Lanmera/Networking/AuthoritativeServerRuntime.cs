/*
 * Takes commands, chief input batches and per-faction presence, briefing, discontinuity and
 * match-start requests from any thread into pending queues and flag arrays under _gate. A single
 * fixed-step call drains them all at once, applies them to the match and host, advances the host
 * one tick, and then publishes command results, scenario events and captured world facts into
 * bounded outboxes that consumers dequeue. _stepGate keeps whole steps from overlapping, while
 * _gate is held only briefly, so intake and dequeuing continue during the host step. World facts
 * raised by match events are stamped with the tick of the step that publishes them; facts raised
 * between steps wait for the next step.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    /// <summary>
    /// Serialises background command intake with the authoritative Unity Play Mode main
    /// thread. Ordinary world state still changes only inside the fixed-step drain.
    ///
    /// Command queuing and step draining are separately linearised. A command therefore
    /// either receives the canonical tick as an exclusive lower bound, or it happens-before
    /// the transaction and reports the final post-step result. Separately, an admitted
    /// command holds one reserved result-outbox slot until its result is enqueued, so the
    /// pair cannot be split by result backpressure.
    /// </summary>
    public sealed class AuthoritativeServerRuntime
    {
        /// <summary>
        /// Default bounds for the constructor, which rejects any capacity of zero or less.
        /// </summary>
        public const int DefaultCommandQueueCapacity = 256;
        public const int DefaultChiefInputQueueCapacity = 512;
        public const int DefaultResultOutboxCapacity = 256;
        public const int DefaultEventOutboxCapacity = 256;

        /// <summary>
        /// Ordinary world-fact capture capacity. The server should publish (and clear) pages
        /// far below this value after every simulation turn.
        /// </summary>
        public const int DefaultWorldEventOutboxCapacity = 256;
        /// <summary>
        /// Sent with the RateLimited authorization when a command arrives while the pending command
        /// queue is at capacity.
        /// </summary>
        public const string CommandQueueFullRejectionCode = "server_command_queue_full";

        /// <summary>
        /// Holds the copies of sender and command made at admission, so later field changes on the
        /// caller's objects do not reach queued work.
        /// </summary>
        private sealed class PendingCommand
        {
            public PendingCommand(AuthorizedParticipant sender, GameCommandEnvelope command)
            {
                Sender = sender;
                Command = command;
            }

            public AuthorizedParticipant Sender { get; }
            public GameCommandEnvelope Command { get; }
        }

        /// <summary>
        /// Pairs a copied participant with a copied batch until the next DrainInputs moves it into
        /// the step-local drain list.
        /// </summary>
        private sealed class PendingChiefInput
        {
            public PendingChiefInput(AuthorizedParticipant sender, ChiefInputBatch batch)
            {
                Sender = sender; Batch = batch;
            }
            public AuthorizedParticipant Sender { get; }
            public ChiefInputBatch Batch { get; }
        }

        /// <summary>
        /// Snapshot of the three per-faction drop counters that TakeChiefInputDrops returns and
        /// zeroes. QueueFull counts batches this runtime refused because its own queue was full;
        /// Late and Capacity add up the drop counts the host reports when it admits a batch during
        /// a step.
        /// </summary>
        public readonly struct ChiefInputStreamDrops
        {
            public ChiefInputStreamDrops(long queueFull, long late, long capacity)
            {
                QueueFull = queueFull; Late = late; Capacity = capacity;
            }
            public long QueueFull { get; }
            public long Late { get; }
            public long Capacity { get; }
        }

        /// <summary>
        /// A world fact held until a step stamps it with a sequence number and a tick; null subject
        /// or detail is stored as an empty string.
        /// </summary>
        private sealed class PendingWorldEvent
        {
            public PendingWorldEvent(
                AuthoritativeWorldEventKind kind,
                int factionId,
                string subject,
                string detail)
            {
                Kind = kind;
                FactionId = factionId;
                Subject = subject ?? string.Empty;
                Detail = detail ?? string.Empty;
            }

            public AuthoritativeWorldEventKind Kind { get; }
            public int FactionId { get; }
            public string Subject { get; }
            public string Detail { get; }
        }

        /// <summary>
        /// Guards every queue, flag array, outbox and counter that intake threads, consumers and
        /// the step share.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Serialises AdvanceFixedStep calls so only one drain-step-publish transaction runs at a
        /// time; _gate is taken inside it, never the other way round.
        /// </summary>
        private readonly object _stepGate = new object();
        private readonly AuthoritativeIslandMatch _match;
        private readonly AuthoritativeMatchHost _host;
        private readonly int _commandQueueCapacity;
        private readonly int _chiefInputQueueCapacity;
        private readonly int _resultOutboxCapacity;
        private readonly int _eventOutboxCapacity;
        private readonly int _worldEventOutboxCapacity;
        /// <summary>
        /// Pending per-faction requests, indexed by faction id and sized to FactionCount; a later
        /// request overwrites an earlier one until the next drain clears the flag.
        /// </summary>
        private readonly bool[] _pendingPresence;
        private readonly SlotPresence[] _pendingPresenceValues;
        private readonly bool[] _pendingBriefing;
        private readonly bool[] _pendingChiefDiscontinuity;
        private readonly bool[] _pendingCombatStreamReset;
        private readonly Queue<PendingCommand> _commands = new Queue<PendingCommand>();
        private readonly Queue<PendingChiefInput> _chiefInputs = new Queue<PendingChiefInput>();
        private readonly List<PendingCommand> _commandDrain;
        private readonly List<PendingChiefInput> _chiefInputDrain;
        /// <summary>
        /// Step-local snapshots that DrainInputs fills under _gate; the step then reads them
        /// without the lock because only the thread holding _stepGate touches them.
        /// </summary>
        private readonly bool[] _drainPresence;
        private readonly SlotPresence[] _drainPresenceValues;
        private readonly bool[] _drainBriefing;
        private readonly bool[] _drainChiefDiscontinuity;
        private readonly bool[] _drainCombatStreamReset;
        /// <summary>
        /// Resolutions built during a step, held until the publishing _gate section moves them into
        /// the result outbox.
        /// </summary>
        private readonly List<AuthoritativeCommandResolution> _resultDrain;
        private readonly List<AuthoritativeEventEnvelope> _eventDrain = new List<AuthoritativeEventEnvelope>();
        /// <summary>
        /// Facts raised while a step is running; published with that step's tick.
        /// </summary>
        private readonly List<PendingWorldEvent> _worldEventStepCapture =
            new List<PendingWorldEvent>();
        /// <summary>
        /// Facts raised between steps; BeginWorldEventCapture moves them into the next step's
        /// capture list.
        /// </summary>
        private readonly List<PendingWorldEvent> _deferredWorldEvents =
            new List<PendingWorldEvent>();
        /// <summary>
        /// Per-faction take-and-clear counters, written by intake or by the step and read by the
        /// Take methods.
        /// </summary>
        private readonly int[] _recoveredChiefInputOutbox;
        private readonly long[] _chiefInputQueueFullOutbox;
        private readonly long[] _chiefInputLateDropOutbox;
        private readonly long[] _chiefInputCapacityDropOutbox;
        private readonly Queue<AuthoritativeCommandResolution> _resultOutbox = new Queue<AuthoritativeCommandResolution>();
        private readonly Queue<AuthoritativeEventEnvelope> _eventOutbox = new Queue<AuthoritativeEventEnvelope>();
        private readonly Queue<AuthoritativeWorldEvent> _worldEventOutbox =
            new Queue<AuthoritativeWorldEvent>();
        private readonly AuthoritativeCombatActionRuntime _combatActions;
        private readonly Func<AuthorizedParticipant, bool> _participantLeaseValidator;
        /// <summary>
        /// Zero means no match-start reset is waiting; DrainInputs reads it and resets it to zero.
        /// </summary>
        private int _pendingMatchStartGeneration;
        private int _highestMatchStartGeneration;
        private int _lastAppliedMatchStartGeneration;
        /// <summary>
        /// Tick stamped on admission rejections, so a rejected command reports the last tick that
        /// finished.
        /// </summary>
        private long _lastCompletedSimulationTick;
        /// <summary>
        /// Number of drained commands whose results are not yet in the outbox. Admission rejections
        /// and DrainInputs count it as occupied capacity, so every drained command keeps a slot.
        /// </summary>
        private int _reservedResultSlots;
        private long _droppedResults;
        private long _droppedEvents;
        private long _worldEventSequence;
        private long _droppedWorldEvents;
        /// <summary>
        /// True only between BeginWorldEventCapture and publication, or until the failure path
        /// clears it; selects where CaptureWorldEvent stores a fact.
        /// </summary>
        private bool _capturingWorldEvents;

        /// <summary>
        /// Wires a match and its host together. Both must agree on epoch, layout and player count,
        /// otherwise an ArgumentException is thrown before any state is built.
        /// </summary>
        public AuthoritativeServerRuntime(
            AuthoritativeIslandMatch match,
            AuthoritativeMatchHost host,
            int commandQueueCapacity = DefaultCommandQueueCapacity,
            int resultOutboxCapacity = DefaultResultOutboxCapacity,
            int eventOutboxCapacity = DefaultEventOutboxCapacity,
            int worldEventOutboxCapacity = DefaultWorldEventOutboxCapacity,
            AuthoritativeCombatActionRuntime combatActions = null,
            int chiefInputQueueCapacity = DefaultChiefInputQueueCapacity,
            Func<AuthorizedParticipant, bool> participantLeaseValidator = null)
        {
            _match = match ?? throw new ArgumentNullException(nameof(match));
            _host = host ?? throw new ArgumentNullException(nameof(host));
            if (commandQueueCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(commandQueueCapacity));
            if (resultOutboxCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(resultOutboxCapacity));
            if (eventOutboxCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(eventOutboxCapacity));
            if (worldEventOutboxCapacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(worldEventOutboxCapacity));
            if (chiefInputQueueCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(chiefInputQueueCapacity));
            if (!string.Equals(_match.MatchEpoch, _host.MatchEpoch, StringComparison.Ordinal) ||
                !string.Equals(_match.LayoutId, _host.LayoutId, StringComparison.Ordinal) ||
                _match.PlayerCount != _host.FactionCount)
            {
                throw new ArgumentException("The authoritative match and host must describe the same match.", nameof(host));
            }
            _commandQueueCapacity = commandQueueCapacity;
            _chiefInputQueueCapacity = chiefInputQueueCapacity;
            _resultOutboxCapacity = resultOutboxCapacity;
            _eventOutboxCapacity = eventOutboxCapacity;
            _worldEventOutboxCapacity = worldEventOutboxCapacity;
            // Every per-faction array uses FactionCount, even those only ever indexed below
            // HumanSlotCount.
            _pendingPresence = new bool[_host.FactionCount];
            _pendingPresenceValues = new SlotPresence[_host.FactionCount];
            _pendingBriefing = new bool[_host.FactionCount];
            _pendingChiefDiscontinuity = new bool[_host.FactionCount];
            _pendingCombatStreamReset = new bool[_host.FactionCount];
            _drainPresence = new bool[_host.FactionCount];
            _drainPresenceValues = new SlotPresence[_host.FactionCount];
            _drainBriefing = new bool[_host.FactionCount];
            _drainChiefDiscontinuity = new bool[_host.FactionCount];
            _drainCombatStreamReset = new bool[_host.FactionCount];
            _commandDrain = new List<PendingCommand>(commandQueueCapacity);
            _chiefInputDrain = new List<PendingChiefInput>(chiefInputQueueCapacity);
            _resultDrain = new List<AuthoritativeCommandResolution>(commandQueueCapacity);
            _recoveredChiefInputOutbox = new int[_host.FactionCount];
            _chiefInputQueueFullOutbox = new long[_host.FactionCount];
            _chiefInputLateDropOutbox = new long[_host.FactionCount];
            _chiefInputCapacityDropOutbox = new long[_host.FactionCount];
            _combatActions = combatActions;
            // With no validator supplied, every participant's lease is treated as current.
            _participantLeaseValidator = participantLeaseValidator ?? (_ => true);
            // Seeds the tick used by rejections that arrive before the first step.
            _lastCompletedSimulationTick = _host.SimulationTick;
            // From here on, match events raised on any thread go through CaptureWorldEvent under
            // _gate.
            _match.MemberMovementBlocked += CaptureMemberMovementBlocked;
            _match.MemberGatherCameUpEmpty += CaptureMemberGatherCameUpEmpty;
            _match.BoarKilled += CaptureBoarKilled;
        }

        public AuthoritativeIslandMatch Match => _match;
        public AuthoritativeMatchHost Host => _host;

        /// <summary>
        /// Each count is read under _gate; the value may already be stale when the caller uses it.
        /// </summary>
        public int PendingCommandCount
        {
            get { lock (_gate) return _commands.Count; }
        }

        public int PendingChiefInputCount
        {
            get { lock (_gate) return _chiefInputs.Count; }
        }

        public int ResultOutboxCount
        {
            get { lock (_gate) return _resultOutbox.Count; }
        }

        public int EventOutboxCount
        {
            get { lock (_gate) return _eventOutbox.Count; }
        }

        public int WorldEventOutboxCount
        {
            get { lock (_gate) return _worldEventOutbox.Count; }
        }

        public int HighestMatchStartGeneration
        {
            get { lock (_gate) return _highestMatchStartGeneration; }
        }

        public int LastAppliedMatchStartGeneration
        {
            get { lock (_gate) return _lastAppliedMatchStartGeneration; }
        }

        public long DroppedResultCount
        {
            get { lock (_gate) return _droppedResults; }
        }

        public long DroppedEventCount
        {
            get { lock (_gate) return _droppedEvents; }
        }

        public long DroppedWorldEventCount
        {
            get { lock (_gate) return _droppedWorldEvents; }
        }

        /// <summary>
        /// Accepts any faction, human or not; numeric values outside the SlotPresence definition
        /// are refused. Two calls before a step leave only the second value, which the step then
        /// applies.
        /// </summary>
        public bool TryEnqueuePresenceChange(int factionId, SlotPresence presence)
        {
            if (!IsFaction(factionId) || !Enum.IsDefined(typeof(SlotPresence), presence)) return false;
            lock (_gate)
            {
                _pendingPresenceValues[factionId] = presence;
                _pendingPresence[factionId] = true;
            }
            return true;
        }

        /// <summary>
        /// Human factions only; repeated calls before a step set the same flag, so the briefing is
        /// marked delivered once.
        /// </summary>
        public bool TryEnqueueBriefingDelivery(int factionId)
        {
            if (!IsHumanFaction(factionId)) return false;
            lock (_gate) _pendingBriefing[factionId] = true;
            return true;
        }

        /// <summary>
        /// Records a strictly increasing match-start generation; the chief reset is applied
        /// at the next fixed step.
        /// </summary>
        public bool TryEnqueueMatchStartReset(int generation)
        {
            // Zero and negative generations are refused, as are repeats. For example, with highest
            // 3, a request for 3 fails and 4 succeeds. If 4 and 5 both arrive before a step, only
            // 5 stays pending and a single reset runs.
            if (generation <= 0) return false;
            lock (_gate)
            {
                if (generation <= _highestMatchStartGeneration) return false;
                _highestMatchStartGeneration = generation;
                _pendingMatchStartGeneration = generation;
                return true;
            }
        }

        /// <summary>
        /// Discards the faction's queued chief inputs and marks its chief input and combat
        /// streams for a reset at the next fixed step.
        /// </summary>
        public bool TryEnqueueChiefDiscontinuity(int factionId)
        {
            if (!IsHumanFaction(factionId)) return false;
            lock (_gate)
            {
                // Rotates the queue once, re-enqueueing only other factions' entries, so their
                // relative order survives. For example, with faction 0, [A0, B1, A0, C2] becomes
                // [B1, C2].
                for (int i = _chiefInputs.Count, k = 0; k < i; k++)
                {
                    PendingChiefInput input = _chiefInputs.Dequeue();
                    if (input.Sender.FactionId != factionId) _chiefInputs.Enqueue(input);
                }
                _pendingChiefDiscontinuity[factionId] = true;
                _pendingCombatStreamReset[factionId] = true;
            }
            return true;
        }

        /// <summary>
        /// Copies before validating, so the queued batch cannot be changed by the caller
        /// afterwards. A null sender, a non-human faction or a null batch returns false without
        /// touching any counter.
        /// </summary>
        public bool TryEnqueueChiefInput(AuthorizedParticipant sender, ChiefInputBatch batch)
        {
            var p = Copy(sender);
            var i = Copy(batch);
            if (!IsAuthorizedShape(p) || i == null) return false;
            lock (_gate)
            {
                if (_chiefInputs.Count >= _chiefInputQueueCapacity)
                {
                    // Only a full queue is counted per faction; the bounds check keeps the counter
                    // index inside the array.
                    int cf = p.FactionId;
                    if (cf >= 0 && cf < _chiefInputQueueFullOutbox.Length) _chiefInputQueueFullOutbox[cf]++;
                    return false;
                }
                _chiefInputs.Enqueue(new PendingChiefInput(p, i));
                return true;
            }
        }

        /// <summary>
        /// Byte-form overload: only a payload of exactly 120 bytes is decoded. Any exception from
        /// the decoder becomes a false return. The reader is disposed in finally on every path,
        /// including the early return from the catch block.
        /// </summary>
        public bool TryEnqueueChiefInput(AuthorizedParticipant sender, byte[] payload)
        {
            if (payload == null || payload.Length != 120) return false;
            var batch = new ChiefInputBatch();
            var reader = new Unity.Netcode.FastBufferReader(
                payload,
                Unity.Collections.Allocator.Temp);
            try
            {
                ChiefInputBatchCodec.ReadInto(ref reader, batch);
            }
            catch
            {
                return false;
            }
            finally
            {
                reader.Dispose();
            }
            return TryEnqueueChiefInput(sender, batch);
        }

        /// <summary>
        /// Without a combat runtime every combat action is refused.
        /// </summary>
        public bool TryEnqueueCombatAction(AuthorizedParticipant sender, CombatActionEnvelope action)
        {
            return _combatActions?.TryEnqueue(sender, action) ?? false;
        }

        /// <summary>Take-and-clear a human faction's host-recovered input-ordering count.</summary>
        public int TakeRecoveredChiefInputCount(int factionId)
        {
            // Non-human factions always read 0 and change nothing.
            if (!IsHumanFaction(factionId)) return 0;
            lock (_gate)
            {
                int value = _recoveredChiefInputOutbox[factionId];
                _recoveredChiefInputOutbox[factionId] = 0;
                return value;
            }
        }

        /// <summary>
        /// Take-and-clear the three drop causes counted for a human faction's chief input stream.
        /// </summary>
        public ChiefInputStreamDrops TakeChiefInputDrops(int factionId)
        {
            // For a non-human faction this returns the zeroed default, and no counter is cleared.
            if (!IsHumanFaction(factionId)) return default(ChiefInputStreamDrops);
            lock (_gate)
            {
                var drops = new ChiefInputStreamDrops(_chiefInputQueueFullOutbox[factionId],
                    _chiefInputLateDropOutbox[factionId], _chiefInputCapacityDropOutbox[factionId]);
                _chiefInputQueueFullOutbox[factionId] = 0;
                _chiefInputLateDropOutbox[factionId] = 0;
                _chiefInputCapacityDropOutbox[factionId] = 0;
                return drops;
            }
        }

        /// <summary>
        /// Returns false with a default result when no combat runtime was supplied.
        /// </summary>
        public bool TryDequeueCombatResult(out AuthoritativeCombatActionResult result)
        {
            if (_combatActions != null) return _combatActions.TryDequeueResult(out result);
            result = default;
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order: participant shape, then command shape, then queue capacity.
        /// Each rejection is posted to the result outbox at once, so the sender gets an answer
        /// without waiting for a step. If the outbox has no free slot beyond the reserved ones, the
        /// rejection is dropped and counted instead.
        /// </summary>
        public bool TryEnqueueCommand(AuthorizedParticipant sender, GameCommandEnvelope command)
        {
            var participant = Copy(sender);
            var copiedCommand = Copy(command);
            lock (_gate)
            {
                if (!IsAuthorizedShape(participant))
                {
                    TryEnqueueAdmissionResultLocked(new AuthoritativeCommandResolution(participant, AdmissionRejection(
                        copiedCommand, CommandAuthorizationResult.UnknownConnection.ToString(), "not_authorized")));
                    return false;
                }
                if (IsMalformed(copiedCommand))
                {
                    TryEnqueueAdmissionResultLocked(new AuthoritativeCommandResolution(participant, AdmissionRejection(
                        copiedCommand, CommandAuthorizationResult.Malformed.ToString(), "invalid_arguments")));
                    return false;
                }
                if (_commands.Count >= _commandQueueCapacity)
                {
                    TryEnqueueAdmissionResultLocked(new AuthoritativeCommandResolution(participant, AdmissionRejection(
                        copiedCommand, CommandAuthorizationResult.RateLimited.ToString(), CommandQueueFullRejectionCode)));
                    return false;
                }
                _commands.Enqueue(new PendingCommand(participant, copiedCommand));
                return true;
            }
        }

        /// <summary>
        /// Convenience overload that supplies the only step length the checked overload accepts.
        /// </summary>
        public void AdvanceFixedStep()
        {
            AdvanceFixedStep(1f / 30f);
        }

        public void AdvanceFixedStep(float seconds)
        {
            // NaN and infinity fail the IsFinite check. Any length more than one microsecond away
            // from 1/30 s throws before any input is drained, so nothing is lost.
            float expected = 1f / 30f;
            if (!float.IsFinite(seconds) || Math.Abs(seconds - expected) > 0.000001f)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds), string.Format(
                    "Authoritative fixed steps must be exactly {0} seconds.", expected));
            }

            lock (_stepGate)
            {
                // Reserves a result slot for every drained command. The count is saved so that the
                // failure path can release those slots.
                int requestGeneration = DrainInputs();
                int drainedCommandCount = _commandDrain.Count;
                // Capture starts only after draining, so deferred facts join this step's
                // transaction ahead of facts the step raises.
                BeginWorldEventCapture();
                try
                {
                    // Presence is applied to every faction, while briefing and combat resets below
                    // are applied to human slots only.
                    for (int faction = 0; faction < _host.FactionCount; faction++)
                    {
                        if (_drainPresence[faction]) _match.SetPresence(faction, _drainPresenceValues[faction]);
                        // A restarted controller's frame and nonce numbers are not portable to
                        // the old adapter. Both must be reset at this canonical input boundary.
                        if (_drainChiefDiscontinuity[faction])
                        {
                            _match.MarkChiefTeleport(faction);
                            _host.ResetChiefInputStream(faction);
                        }
                    }
                    // The match-start reset runs after any per-faction discontinuity resets in the
                    // same step.
                    if (requestGeneration > 0) _host.ResetChiefsForMatchStart();
                    for (int faction = 0; faction < _host.HumanSlotCount; faction++)
                    {
                        if (_drainCombatStreamReset[faction]) _combatActions?.ResetFactionStream(faction);
                    }
                    // Inputs are drained before the step and therefore affect movement/aiming
                    // on this integration.
                    foreach (PendingChiefInput input in _chiefInputDrain)
                    {
                        // A batch whose lease no longer validates is skipped silently and does not
                        // change any drop counter.
                        if (_participantLeaseValidator(input.Sender))
                        {
                            int dropped = _host.EnqueueChiefInput(input.Sender, input.Batch, out var admission);
                            if (admission.LateDrops > 0 || admission.CapacityDrops > 0 || dropped > 1)
                            {
                                lock (_gate)
                                {
                                    if (admission.LateDrops > 0) _chiefInputLateDropOutbox[input.Sender.FactionId] += admission.LateDrops;
                                    if (admission.CapacityDrops > 0) _chiefInputCapacityDropOutbox[input.Sender.FactionId] += admission.CapacityDrops;
                                    // The first past target satisfies the sender's newest-only ordering;
                                    // only further recovered datagrams are outside its accounted drops.
                                    if (dropped > 1) _recoveredChiefInputOutbox[input.Sender.FactionId] += (int)dropped - 1;
                                }
                            }
                        }
                    }

                    for (int faction = 0; faction < _host.HumanSlotCount; faction++)
                    {
                        if (_drainBriefing[faction]) _match.SetBriefingDelivered(faction);
                    }
                    // Every drained command is stamped with the tick this step is expected to
                    // finish. The checked addition throws on overflow, which goes through the
                    // failure path.
                    long commandTick = checked(_host.SimulationTick + 1);
                    _resultDrain.Clear();
                    // Each drained command yields exactly one resolution: a stale-lease rejection,
                    // or a copy of the host's result, so later changes on the host's object do not
                    // reach the outbox.
                    foreach (PendingCommand pending in _commandDrain)
                    {
                        CommandResultEnvelope result;
                        if (!_participantLeaseValidator(pending.Sender))
                        {
                            result = AdmissionRejection(
                                pending.Command,
                                CommandAuthorizationResult.UnknownConnection.ToString(),
                                "stale_participant_lease");
                        }
                        else
                        {
                            result = Copy(_host.Submit(pending.Sender, pending.Command));
                        }
                        result.SimulationTick = commandTick;
                        _resultDrain.Add(new AuthoritativeCommandResolution(Copy(pending.Sender), result));
                    }
                    // The combat drain callback is passed only when a combat runtime exists; the
                    // host calls it after chief movement.
                    _host.AdvanceFixedStep(seconds, _combatActions == null ? null
                        : DrainCombatAfterChiefMovement);
                    long completedTick = _host.SimulationTick;
                    // If the host did not advance its tick, results are re-stamped with the tick
                    // it actually reports. An executed command in that case throws and takes the
                    // failure path.
                    if (completedTick != commandTick)
                    {
                        foreach (AuthoritativeCommandResolution resolution in _resultDrain)
                        {
                            if (resolution.Result.Executed)
                                throw new InvalidOperationException(
                                    "A command executed while the canonical fixed step was frozen.");
                            resolution.Result.SimulationTick = completedTick;
                        }
                    }
                    // Scenario events are drained only after the host step, so events due in
                    // this step are published with it.
                    _eventDrain.Clear();
                    for (int faction = 0; faction < _host.HumanSlotCount; faction++)
                    {
                        // Dequeues every scenario event each human faction has due up to the tick
                        // just completed.
                        while (_match.TryDequeueScenarioEvent(faction, _host.SimulationTick, out var scenarioEvent))
                        {
                            _eventDrain.Add(Copy(scenarioEvent));
                        }
                    }

                    // Publication happens in one _gate section, so no reader holding _gate sees
                    // only part of a step's results, events and facts.
                    lock (_gate)
                    {
                        // The applied generation only moves forward.
                        if (requestGeneration > _lastAppliedMatchStartGeneration)
                            _lastAppliedMatchStartGeneration = requestGeneration;
                        _lastCompletedSimulationTick = _host.SimulationTick;
                        // Each published result uses up one reservation made by DrainInputs.
                        foreach (AuthoritativeCommandResolution resolved in _resultDrain) EnqueueReservedResultLocked(resolved);
                        foreach (AuthoritativeEventEnvelope scenarioEvent in _eventDrain) EnqueueEventLocked(scenarioEvent);
                        PublishCapturedWorldEventsLocked(_host.SimulationTick);
                    }
                }
                catch
                {
                    // On any failure, the slots reserved for the drained commands are released and
                    // this step's captured facts are discarded before the exception is rethrown.
                    // Drained commands and chief inputs are not requeued.
                    lock (_gate)
                    {
                        _reservedResultSlots -= drainedCommandCount;
                        _capturingWorldEvents = false;
                        _worldEventStepCapture.Clear();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// FIFO take; returns false with a null resolution when the outbox is empty.
        /// </summary>
        public bool TryDequeueResult(out AuthoritativeCommandResolution resolution)
        {
            lock (_gate)
            {
                if (_resultOutbox.Count == 0)
                {
                    resolution = null;
                    return false;
                }
                resolution = _resultOutbox.Dequeue();
                return true;
            }
        }

        /// <summary>
        /// FIFO take from the scenario event outbox; returns false with null when it is empty.
        /// </summary>
        public bool TryDequeueEvent(out AuthoritativeEventEnvelope scenarioEvent)
        {
            lock (_gate)
            {
                if (_eventOutbox.Count == 0)
                {
                    scenarioEvent = null;
                    return false;
                }
                scenarioEvent = _eventOutbox.Dequeue();
                return true;
            }
        }

        /// <summary>
        /// FIFO take from the world fact outbox; returns false with null when it is empty.
        /// </summary>
        public bool TryDequeueWorldEvent(out AuthoritativeWorldEvent worldEvent)
        {
            lock (_gate)
            {
                if (_worldEventOutbox.Count == 0)
                {
                    worldEvent = null;
                    return false;
                }
                worldEvent = _worldEventOutbox.Dequeue();
                return true;
            }
        }

        /// <summary>
        /// Moves deferred facts in ahead of new ones and switches CaptureWorldEvent to the step
        /// list, all under one lock.
        /// </summary>
        private void BeginWorldEventCapture()
        {
            lock (_gate)
            {
                _worldEventStepCapture.Clear();
                // Facts captured between steps are published with this fixed-step transaction.
                _worldEventStepCapture.AddRange(_deferredWorldEvents);
                _deferredWorldEvents.Clear();
                _capturingWorldEvents = true;
            }
        }

        /// <summary>
        /// Match handlers only build a pending fact; stamping and sequencing happen at publication.
        /// </summary>
        private void CaptureMemberMovementBlocked(
            int factionId,
            string memberName,
            string targetLabel)
        {
            CaptureWorldEvent(new PendingWorldEvent(
                AuthoritativeWorldEventKind.MemberMovementBlocked,
                factionId,
                memberName,
                targetLabel));
        }

        private void CaptureMemberGatherCameUpEmpty(
            int factionId,
            string memberName,
            string resource)
        {
            CaptureWorldEvent(new PendingWorldEvent(
                AuthoritativeWorldEventKind.MemberGatherCameUpEmpty,
                factionId,
                memberName,
                resource));
        }

        /// <summary>
        /// Boar kills belong to no faction, so -1 is stored as the faction id.
        /// </summary>
        private void CaptureBoarKilled(string boarId, string cause)
        {
            CaptureWorldEvent(new PendingWorldEvent(
                AuthoritativeWorldEventKind.BoarKilled,
                -1,
                boarId,
                cause));
        }

        /// <summary>
        /// Both the capture list and the deferred list are bounded by the world-fact outbox
        /// capacity, and the oldest fact is dropped first. For example, at capacity 256 the 257th
        /// fact evicts the first one and adds 1 to the drop count.
        /// </summary>
        private void CaptureWorldEvent(PendingWorldEvent worldEvent)
        {
            lock (_gate)
            {
                // Outside a fixed step, facts are deferred to the next step's transaction.
                List<PendingWorldEvent> target = _capturingWorldEvents
                    ? _worldEventStepCapture : _deferredWorldEvents;
                if (target.Count >= _worldEventOutboxCapacity)
                {
                    target.RemoveAt(0);
                    _droppedWorldEvents++;
                }
                target.Add(worldEvent);
            }
        }

        /// <summary>
        /// Sequence numbers start at 1 and rise for every published fact. Older outbox entries
        /// evicted to make room are counted as dropped, so consumers see the loss as a gap in the
        /// sequence.
        /// </summary>
        private void PublishCapturedWorldEventsLocked(long simulationTick)
        {
            _capturingWorldEvents = false;
            foreach (PendingWorldEvent captured in _worldEventStepCapture)
            {
                while (_worldEventOutbox.Count >= _worldEventOutboxCapacity)
                {
                    _worldEventOutbox.Dequeue();
                    _droppedWorldEvents++;
                }
                _worldEventOutbox.Enqueue(new AuthoritativeWorldEvent(
                    ++_worldEventSequence,
                    simulationTick,
                    captured.Kind,
                    captured.FactionId,
                    captured.Subject,
                    captured.Detail));
            }
            _worldEventStepCapture.Clear();
        }

        /// <summary>
        /// Swaps every pending flag into the drain arrays and clears it, and takes the match-start
        /// generation, in one lock hold. Requests arriving later wait for the next step.
        /// </summary>
        private int DrainInputs()
        {
            lock (_gate)
            {
                for (int faction = 0; faction < _host.FactionCount; faction++)
                {
                    _drainPresence[faction] = _pendingPresence[faction];
                    _drainPresenceValues[faction] = _pendingPresenceValues[faction];
                    _drainBriefing[faction] = _pendingBriefing[faction];
                    _drainChiefDiscontinuity[faction] = _pendingChiefDiscontinuity[faction];
                    _drainCombatStreamReset[faction] = _pendingCombatStreamReset[faction];
                    _pendingPresence[faction] = false;
                    _pendingBriefing[faction] = false;
                    _pendingChiefDiscontinuity[faction] = false;
                    _pendingCombatStreamReset[faction] = false;
                }
                int matchStartGeneration = _pendingMatchStartGeneration;
                _pendingMatchStartGeneration = 0;
                _commandDrain.Clear();
                _chiefInputDrain.Clear();
                // Commands are drained only while a result-outbox slot can be reserved for each.
                while (_chiefInputs.Count > 0) _chiefInputDrain.Add(_chiefInputs.Dequeue());
                // For example, with capacity 256, 250 results waiting and 0 reserved, the free
                // space is 6; of 10 queued commands, 6 are drained and 4 stay queued in order. A
                // zero or negative value drains nothing.
                int freeResultCapacity = _resultOutboxCapacity - _resultOutbox.Count - _reservedResultSlots;
                while (_commands.Count > 0 && _commandDrain.Count < freeResultCapacity)
                    _commandDrain.Add(_commands.Dequeue());
                _reservedResultSlots += _commandDrain.Count;
                return matchStartGeneration;
            }
        }

        /// <summary>
        /// Invoked by the host during its step only when a combat runtime exists.
        /// </summary>
        private void DrainCombatAfterChiefMovement(long simulationTick)
        {
            // Runs after chief movement has been integrated for this tick.
            _combatActions.DrainFixedStep(simulationTick);
        }

        /// <summary>
        /// Counts reserved slots as occupied, so immediate rejections can never take space that a
        /// drained command's result needs.
        /// </summary>
        private bool TryEnqueueAdmissionResultLocked(AuthoritativeCommandResolution resolution)
        {
            if (_resultOutbox.Count + _reservedResultSlots >= _resultOutboxCapacity)
            {
                _droppedResults++;
                return false;
            }
            _resultOutbox.Enqueue(resolution);
            return true;
        }

        /// <summary>
        /// Throws when no reservation is held or the outbox is already full, because either means
        /// the reservation count no longer matches the drained commands.
        /// </summary>
        private void EnqueueReservedResultLocked(AuthoritativeCommandResolution resolution)
        {
            if (_reservedResultSlots <= 0 || _resultOutbox.Count >= _resultOutboxCapacity)
                throw new InvalidOperationException("A reserved command-result outbox slot was lost.");
            _reservedResultSlots--;
            _resultOutbox.Enqueue(resolution);
        }

        private void EnqueueEventLocked(AuthoritativeEventEnvelope scenarioEvent)
        {
            // Evict at enqueue time so the queue never exceeds its configured bound.
            // The sequence gap is the deterministic loss signal.
            while (_eventOutbox.Count >= _eventOutboxCapacity)
            {
                _eventOutbox.Dequeue();
                _droppedEvents++;
            }
            _eventOutbox.Enqueue(scenarioEvent);
        }

        /// <summary>
        /// Builds a non-executed result stamped with the last completed tick. A null command yields
        /// an empty request id and sequence 0, and the revision is -1.
        /// </summary>
        private CommandResultEnvelope AdmissionRejection(GameCommandEnvelope command, string authorization, string rejectionCode)
        {
            return new CommandResultEnvelope
            {
                MatchEpoch = _match.MatchEpoch,
                RequestId = command?.RequestId ?? string.Empty,
                ClientSequence = command == null ? 0U : command.ClientSequence,
                Authorization = authorization,
                Executed = false,
                RejectionCode = rejectionCode,
                Report = string.Empty,
                SimulationTick = _lastCompletedSimulationTick,
                ResultingRevision = -1L,
                Replayed = false,
            };
        }

        /// <summary>
        /// A sender is well-formed only if it is non-null and names a human slot; the lease is
        /// checked later, during the step.
        /// </summary>
        private bool IsAuthorizedShape(AuthorizedParticipant sender)
        {
            return sender != null && IsHumanFaction(sender.FactionId);
        }

        /// <summary>
        /// Request id and verb must each contain non-whitespace text and be at most 64 characters
        /// long; arguments may be null or up to 4096 characters.
        /// </summary>
        private static bool IsMalformed(GameCommandEnvelope command)
        {
            return command == null ||
                string.IsNullOrWhiteSpace(command.RequestId) ||
                command.RequestId.Length > 64 ||
                string.IsNullOrWhiteSpace(command.Verb) ||
                command.Verb.Length > 64 ||
                (command.ArgumentsJson?.Length ?? 0) > 4096;
        }

        /// <summary>
        /// Any faction the host knows about; IsHumanFaction narrows this to ids below
        /// HumanSlotCount.
        /// </summary>
        private bool IsFaction(int factionId) => factionId >= 0 && factionId < _host.FactionCount;

        private bool IsHumanFaction(int factionId) => factionId >= 0 && factionId < _host.HumanSlotCount;

        /// <summary>
        /// The copy helpers rebuild objects field by field so that queued and published values are
        /// detached from the objects their callers hold.
        /// </summary>
        private static AuthorizedParticipant Copy(AuthorizedParticipant source)
        {
            return source == null ? null : new AuthorizedParticipant
            {
                FactionId = source.FactionId,
                ParticipantId = source.ParticipantId,
                ConnectionId = source.ConnectionId,
                LeaseGeneration = source.LeaseGeneration,
            };
        }

        private static GameCommandEnvelope Copy(GameCommandEnvelope source)
        {
            return source == null ? null : new GameCommandEnvelope
            {
                ProtocolVersion = source.ProtocolVersion,
                MatchEpoch = source.MatchEpoch,
                RequestId = source.RequestId,
                ClientSequence = source.ClientSequence,
                Verb = source.Verb,
                ArgumentsJson = source.ArgumentsJson,
                EchoFactionId = source.EchoFactionId,
                ObservedRevision = source.ObservedRevision,
                ClientTimestamp = source.ClientTimestamp,
            };
        }

        private static CommandResultEnvelope Copy(CommandResultEnvelope source)
        {
            return source == null ? null : new CommandResultEnvelope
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
                Replayed = source.Replayed,
            };
        }

        private static AuthoritativeEventEnvelope Copy(AuthoritativeEventEnvelope source)
        {
            return source == null ? null : new AuthoritativeEventEnvelope
            {
                MatchEpoch = source.MatchEpoch,
                EventSequence = source.EventSequence,
                SimulationTick = source.SimulationTick,
                EventType = source.EventType,
                AudienceFactionId = source.AudienceFactionId,
                PayloadJson = source.PayloadJson,
            };
        }

        /// <summary>
        /// Copies the first eight entries of Inputs element by element into a new batch.
        /// </summary>
        private static ChiefInputBatch Copy(ChiefInputBatch source)
        {
            if (source == null) return null;
            var copy = new ChiefInputBatch();
            for (int i = 0; i < 8; i++) copy.Inputs[i] = source.Inputs[i];
            return copy;
        }
    }
}
