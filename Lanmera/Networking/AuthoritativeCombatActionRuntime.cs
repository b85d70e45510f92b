/*
 * Moves combat intents from transport threads to the fixed-step gameplay loop and returns their
 * results through a bounded outbox. TryEnqueue copies each intent under _gate and reserves an
 * outbox slot for its one terminal result. DrainFixedStep takes the queue, sorts it, and checks
 * each intent against authorization, epoch, sequence, tick window, phase, aim and cooldown. An
 * accepted swing runs the collider query and turns each hit into a match effect and a Hit result.
 * Results are then published and consumers read them with TryDequeueResult. Drain and reset hold
 * _stepGate first and then _gate, and a drain's tick must be greater than the one before it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Owns the cross-thread combat action boundary: transports enqueue decoded intents while
    /// gameplay drains them at strictly increasing fixed-step ticks and performs all collider queries.
    /// Gameplay effects are applied by AuthoritativeIslandMatch.
    /// </summary>
    public sealed class AuthoritativeCombatActionRuntime
    {
        /// <summary>
        /// Default capacities: the intent limit caps how many terminal reservations, and so how
        /// many queued actions, may be outstanding at once. The outbox limit covers all queued
        /// results.
        /// </summary>
        public const int DefaultIntentQueueCapacity = 64;
        public const int DefaultResultOutboxCapacity = 256;
        public const int MaximumHitsPerAction = 64;
        /// <summary>
        /// Tick window and cooldown, in server fixed-step ticks. With serverTick 100, a ClientTick
        /// of 94 through 116 can be handled, and an accepted swing blocks the faction until tick
        /// 114.
        /// </summary>
        public const long MaximumActionAgeTicks = 6;
        public const long MaximumFutureTicks = 16;
        public const long SwingCooldownTicks = 14;
        /// <summary>
        /// Strike geometry sent to the query: a sphere of radius 0.6 cast 2.4 units from a point
        /// 1.62 above the chief's position.
        /// </summary>
        public const float StrikeRange = 2.4f;
        public const float StrikeRadius = 0.6f;
        public const float StrikeEyeHeight = 1.62f;
        /// <summary>
        /// Aim limits used by TryBuildQueryRequest. The 5 degree vector tolerance is written there
        /// as a literal.
        /// </summary>
        public const float MaximumPitchDegrees = 89f;
        public const float MaximumAimYawDeltaDegrees = 45f;
        public const float MaximumAimVectorErrorDegrees = 5f;
        /// <summary>
        /// Accepted range for the length of the client's aim vector before it is normalized.
        /// </summary>
        private const float MinimumAimMagnitude = 0.9f;
        private const float MaximumAimMagnitude = 1.1f;

        private readonly AuthoritativeIslandMatch _match;
        private readonly int _humanSlotCount;
        private readonly Func<SessionPhase> _phaseProvider;
        private readonly IAuthoritativeCombatQuery _query;
        private readonly Func<AuthorizedParticipant, bool> _participantLeaseValidator;
        private readonly int _intentQueueCapacity;
        private readonly int _resultOutboxCapacity;
        /// <summary>
        /// Guards the pending queue, the outbox, the reservation counters, _lastServerTick and
        /// _droppedResults, and is held only briefly so transports can enqueue while a step runs.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Serializes DrainFixedStep and ResetFactionStream and guards the per-faction stream state
        /// and step-only counters. Callers take it before _gate, never the other way round.
        /// </summary>
        private readonly object _stepGate = new object();
        /// <summary>
        /// _drain and _deferred are per-step working lists, refilled on each drain and preallocated
        /// to the intent capacity.
        /// </summary>
        private readonly Queue<PendingAction> _pending = new Queue<PendingAction>();
        private readonly List<PendingAction> _drain;
        private readonly List<PendingAction> _deferred;
        /// <summary>
        /// Set when a faction's action is deferred during the current step, so its later actions
        /// wait as well and keep their sequence order.
        /// </summary>
        private readonly bool[] _factionDeferredThisStep;
        private readonly List<AuthoritativeCombatActionResult> _stepResults;
        /// <summary>
        /// Shared hit buffer for the single collider query in flight. It keeps at most
        /// MaximumHitsPerAction hits and counts the ones past that.
        /// </summary>
        private readonly AuthoritativeCombatHitCollector _queryHits = new AuthoritativeCombatHitCollector(MaximumHitsPerAction);
        private readonly Queue<AuthoritativeCombatActionResult> _resultOutbox = new Queue<AuthoritativeCombatActionResult>();
        /// <summary>
        /// Per-faction stream state indexed by FactionId: the last consumed sequence, the last
        /// client tick (valid only when _hasClientTick is set), and the first tick at which a new
        /// swing is allowed.
        /// </summary>
        private readonly uint[] _lastActionSequences;
        private readonly long[] _lastClientTicks;
        private readonly bool[] _hasClientTick;
        private readonly long[] _nextActionTicks;
        /// <summary>
        /// Grows by one for each admitted action and breaks ordering ties between equal sequences.
        /// At long.MaxValue TryEnqueue reports the queue as full, so the increment cannot overflow.
        /// </summary>
        private long _arrivalSequence;
        /// <summary>
        /// Starts at -1 so that the first drain at tick 0 passes the strictly increasing check.
        /// Results stamped outside a step use Math.Max(0, _lastServerTick).
        /// </summary>
        private long _lastServerTick = -1;
        private long _droppedResults;
        private long _droppedQueryHits;
        private long _droppedUnboundTargets;
        /// <summary>
        /// Count of terminal results promised to admitted actions but not yet in the outbox. Each
        /// pending or deferred action holds exactly one.
        /// </summary>
        private int _unpublishedTerminalReservations;
        /// <summary>
        /// Count of terminal results in the outbox. Together with the reservations it may never
        /// exceed _resultOutboxCapacity, which keeps room for every promised terminal result.
        /// </summary>
        private int _terminalResultOutboxCount;

        /// <summary>
        /// humanSlotCount must be between 1 and match.PlayerCount. It sizes every per-faction
        /// array, and faction ids at or above it are rejected as NotAuthorized.
        /// </summary>
        public AuthoritativeCombatActionRuntime(
            AuthoritativeIslandMatch match,
            int humanSlotCount,
            Func<SessionPhase> phaseProvider,
            IAuthoritativeCombatQuery query,
            int intentQueueCapacity = DefaultIntentQueueCapacity,
            int resultOutboxCapacity = DefaultResultOutboxCapacity,
            Func<AuthorizedParticipant, bool> participantLeaseValidator = null)
        {
            _match = match ?? throw new ArgumentNullException(nameof(match));
            _phaseProvider = phaseProvider ?? throw new ArgumentNullException(nameof(phaseProvider));
            _query = query ?? throw new ArgumentNullException(nameof(query));
            // When no lease validator is supplied, every sender passes the lease check.
            _participantLeaseValidator = participantLeaseValidator ?? (_ => true);
            if (humanSlotCount <= 0 || humanSlotCount > match.PlayerCount)
            {
                throw new ArgumentOutOfRangeException(nameof(humanSlotCount));
            }

            if (intentQueueCapacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(intentQueueCapacity));
            }

            if (resultOutboxCapacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(resultOutboxCapacity));
            }

            _humanSlotCount = humanSlotCount;
            _intentQueueCapacity = intentQueueCapacity;
            _resultOutboxCapacity = resultOutboxCapacity;
            _drain = new List<PendingAction>(intentQueueCapacity);
            _deferred = new List<PendingAction>(intentQueueCapacity);
            _factionDeferredThisStep = new bool[humanSlotCount];
            // One step can produce an Accepted result plus up to 64 Hit results for each queued
            // action. With the defaults that is 64 × 65 = 4160 entries. checked makes an
            // overflowing product throw here rather than wrap.
            _stepResults = new List<AuthoritativeCombatActionResult>(checked(intentQueueCapacity * (MaximumHitsPerAction + 1)));
            _lastActionSequences = new uint[humanSlotCount];
            _lastClientTicks = new long[humanSlotCount];
            _hasClientTick = new bool[humanSlotCount];
            _nextActionTicks = new long[humanSlotCount];
        }

        public int PendingActionCount
        {
            get
            {
                lock (_gate)
                {
                    return _pending.Count;
                }
            }
        }

        public int ResultOutboxCount
        {
            get
            {
                lock (_gate)
                {
                    return _resultOutbox.Count;
                }
            }
        }

        public long LastServerTick
        {
            get
            {
                lock (_gate)
                {
                    return _lastServerTick;
                }
            }
        }

        public long DroppedResultCount
        {
            get
            {
                lock (_gate)
                {
                    return _droppedResults;
                }
            }
        }

        /// <summary>
        /// Read under _stepGate because only step code changes these counters.
        /// </summary>
        public long DroppedQueryHitCount
        {
            get
            {
                lock (_stepGate)
                {
                    return _droppedQueryHits;
                }
            }
        }

        public long DroppedUnboundTargetCount
        {
            get
            {
                lock (_stepGate)
                {
                    return _droppedUnboundTargets;
                }
            }
        }

        /// <summary>
        /// Admits one intent from any thread. It returns true only when the intent was queued and
        /// its terminal result slot reserved. When the queue is full the sender gets a QueueFull
        /// rejection if the outbox has terminal room, and otherwise only the dropped-result counter
        /// records it.
        /// </summary>
        public bool TryEnqueue(AuthorizedParticipant sender, CombatActionEnvelope action)
        {
            // The copies are made before the lock, so later changes to the caller's objects cannot
            // reach the queued action.
            AuthorizedParticipant senderCopy = Copy(sender);
            CombatActionEnvelope actionCopy = Copy(action);
            lock (_gate)
            {
                // Reservations count every queued or deferred action, so this check is the intent
                // queue's capacity limit.
                if (_unpublishedTerminalReservations >= _intentQueueCapacity ||
                    _arrivalSequence == long.MaxValue)
                {
                    TryEnqueueUnreservedTerminalLocked(Result(
                        CombatActionResultKind.Rejected,
                        CombatActionRejection.QueueFull,
                        senderCopy,
                        actionCopy,
                        Math.Max(0, _lastServerTick)));
                    return false;
                }

                // A false result means every outbox slot is already claimed by terminal results.
                // The intent is then lost without any result, and only the drop counter shows it.
                if (!TryReserveTerminalResultLocked())
                {
                    IncrementDroppedResultsLocked();
                    return false;
                }

                _pending.Enqueue(new PendingAction(senderCopy, actionCopy, ++_arrivalSequence));
                return true;
            }
        }

        /// <summary>
        /// Runs one gameplay step. Under _gate it takes every queued action. Outside _gate it sorts
        /// them, processes them and gathers results into _stepResults. It then retakes _gate to
        /// publish the results and requeue deferred actions, which keep their reservations. Equal
        /// or lower ticks throw before anything is taken.
        /// </summary>
        public void DrainFixedStep(long serverTick)
        {
            if (serverTick < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(serverTick));
            }

            lock (_stepGate)
            {
                lock (_gate)
                {
                    if (serverTick <= _lastServerTick)
                    {
                        throw new InvalidOperationException("Combat actions require a strictly increasing fixed-step tick.");
                    }

                    _lastServerTick = serverTick;
                    _drain.Clear();
                    while (_pending.Count > 0)
                    {
                        _drain.Add(_pending.Dequeue());
                    }
                }

                // Sorting by faction, then sequence, then arrival lets each faction's actions run
                // in sequence order, whatever order the transports delivered them in.
                _drain.Sort(ComparePendingActions);
                _deferred.Clear();
                // Deferral is tracked per step, so a faction blocked at this tick is tried again
                // from the start of the next drain.
                Array.Clear(_factionDeferredThisStep, 0, _factionDeferredThisStep.Length);
                _stepResults.Clear();
                // The phase is read once, so every action in the step is judged against the same
                // phase.
                SessionPhase phase = _phaseProvider();
                for (int i = 0; i < _drain.Count; i++)
                {
                    PendingAction pending = _drain[i];
                    // A null sender maps to -1. It never sets a deferral flag, and Process rejects
                    // it.
                    int factionId = pending.Sender?.FactionId ?? -1;
                    if (factionId >= 0 && factionId < _factionDeferredThisStep.Length &&
                        _factionDeferredThisStep[factionId])
                    {
                        _deferred.Add(pending);
                        continue;
                    }

                    // Process returns false only for an action whose client tick lies up to 16
                    // ticks in the future. That action produces no result this step.
                    if (!Process(pending, serverTick, phase))
                    {
                        _deferred.Add(pending);
                        if (factionId >= 0 && factionId < _factionDeferredThisStep.Length)
                        {
                            _factionDeferredThisStep[factionId] = true;
                        }
                    }
                }

                lock (_gate)
                {
                    int terminalCount = 0;
                    for (int i = 0; i < _stepResults.Count; i++)
                    {
                        if (_stepResults[i].IsTerminal)
                        {
                            terminalCount++;
                        }
                    }

                    // Each action handled this step must have produced exactly one terminal
                    // result. If it did not, the reservation counts would drift, so the step
                    // throws before publishing anything.
                    if (terminalCount != _drain.Count - _deferred.Count)
                    {
                        throw new InvalidOperationException(
                            "Each due combat action must publish exactly one terminal result.");
                    }

                    // Results are published in processing order. Each terminal one consumes the
                    // reservation its action took in TryEnqueue.
                    for (int i = 0; i < _stepResults.Count; i++)
                    {
                        EnqueueResultLocked(_stepResults[i]);
                    }

                    for (int i = 0; i < _deferred.Count; i++)
                    {
                        _pending.Enqueue(_deferred[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Removing a terminal result frees an outbox slot for a future reservation. Removing a Hit
        /// result changes only the queue length.
        /// </summary>
        public bool TryDequeueResult(out AuthoritativeCombatActionResult result)
        {
            lock (_gate)
            {
                if (_resultOutbox.Count == 0)
                {
                    result = default;
                    return false;
                }

                result = _resultOutbox.Dequeue();
                if (result.IsTerminal)
                {
                    _terminalResultOutboxCount--;
                }
                return true;
            }
        }

        /// <summary>
        /// Rejects every queued action from one faction as NotAuthorized and clears its sequence
        /// and client-tick history, so a new stream may begin again at sequence 1. The swing
        /// cooldown in _nextActionTicks is not cleared.
        /// </summary>
        public void ResetFactionStream(int factionId)
        {
            if (factionId < 0 || factionId >= _humanSlotCount)
            {
                throw new ArgumentOutOfRangeException(nameof(factionId));
            }

            lock (_stepGate)
            {
                lock (_gate)
                {
                    // Rotates the queue exactly once. Actions from other factions are put back in
                    // their original relative order.
                    for (int i = _pending.Count; i > 0; i--)
                    {
                        PendingAction pending = _pending.Dequeue();
                        if (pending.Sender?.FactionId != factionId)
                        {
                            _pending.Enqueue(pending);
                            continue;
                        }

                        EnqueueResultLocked(Result(
                            CombatActionResultKind.Rejected,
                            CombatActionRejection.NotAuthorized,
                            pending.Sender,
                            pending.Action,
                            Math.Max(0, _lastServerTick)));
                    }

                    _lastActionSequences[factionId] = 0;
                    _lastClientTicks[factionId] = 0;
                    _hasClientTick[factionId] = false;
                }
            }
        }

        /// <summary>
        /// Decides one action and returns true when it produced its terminal result. Checks run in
        /// a fixed order, and the order controls which history is updated. The sequence is recorded
        /// before the future-tick and age checks, and the client tick before the phase, chief, aim
        /// and cooldown checks. Rejections at those later checks still consume the sequence.
        /// </summary>
        private bool Process(PendingAction pending, long serverTick, SessionPhase phase)
        {
            AuthorizedParticipant sender = pending.Sender;
            CombatActionEnvelope action = pending.Action;
            if (sender == null ||
                sender.FactionId < 0 ||
                sender.FactionId >= _humanSlotCount ||
                !_participantLeaseValidator(sender))
            {
                Reject(pending, serverTick, CombatActionRejection.NotAuthorized);
                return true;
            }

            if (action == null || action.Kind != CombatActionKind.ClubSwing)
            {
                Reject(pending, serverTick, CombatActionRejection.InvalidAction);
                return true;
            }

            // Ordinal comparison: epochs must match exactly.
            if (!string.Equals(action.MatchEpoch, _match.MatchEpoch, StringComparison.Ordinal))
            {
                Reject(pending, serverTick, CombatActionRejection.EpochMismatch);
                return true;
            }

            int factionId = sender.FactionId;
            // Sequence 0 is always rejected, and sequences must strictly increase per faction.
            // Client ticks may repeat but may not go back, for example tick 50 after tick 52.
            if (action.ActionSequence == 0 ||
                action.ActionSequence <= _lastActionSequences[factionId] ||
                (_hasClientTick[factionId] && action.ClientTick < _lastClientTicks[factionId]))
            {
                Reject(pending, serverTick, CombatActionRejection.DuplicateOrStale);
                return true;
            }

            // Example with serverTick 100: ClientTick 110 (10 ahead) is deferred without touching
            // history, while ClientTick 120 (20 ahead) goes on and is rejected as FutureTick.
            if (action.ClientTick > serverTick &&
                action.ClientTick - serverTick <= MaximumFutureTicks)
            {
                return false;
            }
            // From here on the action counts as consumed, so resending the same sequence is
            // rejected as DuplicateOrStale.
            _lastActionSequences[factionId] = action.ActionSequence;

            if (action.ClientTick > serverTick && action.ClientTick - serverTick > MaximumFutureTicks)
            {
                Reject(pending, serverTick, CombatActionRejection.FutureTick);
                return true;
            }

            // Example with serverTick 100: ClientTick 94 (6 behind) passes, while 93 (7 behind) is
            // rejected as TooOldTick.
            if (action.ClientTick < 0 ||
                (action.ClientTick < serverTick && serverTick - action.ClientTick > MaximumActionAgeTicks))
            {
                Reject(pending, serverTick, CombatActionRejection.TooOldTick);
                return true;
            }

            // Only actions inside the tick window advance the client-tick floor that later actions
            // must not go below.
            _lastClientTicks[factionId] = action.ClientTick;
            _hasClientTick[factionId] = true;

            if (!SessionPhasePolicy.AllowsGameplay(phase))
            {
                Reject(pending, serverTick, CombatActionRejection.SessionNotPlayable);
                return true;
            }

            if (!_match.CanChiefAct(factionId))
            {
                Reject(pending, serverTick, CombatActionRejection.ChiefCannotAct);
                return true;
            }

            if (!TryBuildQueryRequest(factionId, action, serverTick, out AuthoritativeCombatQueryRequest request))
            {
                Reject(pending, serverTick, CombatActionRejection.ImplausibleAim);
                return true;
            }

            // The cooldown is checked after aim validation, so an implausible aim during cooldown
            // is rejected as ImplausibleAim rather than Cooldown.
            if (serverTick < _nextActionTicks[factionId])
            {
                Reject(pending, serverTick, CombatActionRejection.Cooldown);
                return true;
            }
            // Accepted at tick 100, the next swing is allowed from tick 114. checked makes a tick
            // overflow throw instead of wrapping.
            _nextActionTicks[factionId] = checked(serverTick + SwingCooldownTicks);

            // The Accepted result is added before the query runs, so it comes before its Hit
            // results in the outbox.
            _stepResults.Add(Result(
                CombatActionResultKind.Accepted,
                CombatActionRejection.None,
                sender,
                action,
                serverTick));

            _queryHits.Reset();
            _query.Query(request, _queryHits);
            // Hits beyond the collector's capacity are only counted. The total saturates at
            // long.MaxValue instead of wrapping.
            if (_queryHits.OverflowCount > 0)
            {
                long remaining = long.MaxValue - _droppedQueryHits;
                _droppedQueryHits += Math.Min(remaining, _queryHits.OverflowCount);
            }
            // Hits are sorted before any effect is applied, so effects come out in the same order
            // for the same hit set.
            _queryHits.Sort();
            for (int i = 0; i < _queryHits.Count; i++)
            {
                ApplyHit(pending, serverTick, _queryHits[i]);
            }
            return true;
        }

        /// <summary>
        /// Checks the client's aim against the server's own chief state and builds the query from
        /// server-side values: the chief position plus eye height, and a direction rebuilt from
        /// pitch and yaw. The client's aim vector is only checked and never used as the query
        /// direction.
        /// </summary>
        private bool TryBuildQueryRequest(
            int factionId,
            CombatActionEnvelope action,
            long serverTick,
            out AuthoritativeCombatQueryRequest request)
        {
            request = default;
            // Yaw must lie in [0, 360] and pitch in [-89, 89], and no value may be NaN or
            // infinite.
            if (!float.IsFinite(action.Yaw) ||
                action.Yaw < 0f ||
                action.Yaw > 360f ||
                !float.IsFinite(action.Pitch) ||
                Math.Abs(action.Pitch) > MaximumPitchDegrees ||
                !IsFinite(action.Aim))
            {
                return false;
            }

            float aimMagnitude = action.Aim.magnitude;
            if (!float.IsFinite(aimMagnitude) || aimMagnitude < MinimumAimMagnitude ||
                aimMagnitude > MaximumAimMagnitude)
            {
                return false;
            }

            // DeltaAngle wraps around 360, so a chief at yaw 350 may aim at yaw 20: the difference
            // is 30, within 45.
            ChiefMotorState motor = _match.GetChiefMotorState(factionId);
            if (!IsFinite(motor.Position) || !float.IsFinite(motor.Yaw) ||
                Math.Abs(Mathf.DeltaAngle(motor.Yaw, action.Yaw)) > MaximumAimYawDeltaDegrees)
            {
                return false;
            }

            // Euler(pitch, yaw, 0) applied to forward gives the direction the server uses. A
            // positive pitch tilts it downward.
            Vector3 serverAim = Quaternion.Euler(action.Pitch, action.Yaw, 0f) * Vector3.forward;
            // The normalized client aim must lie within 5 degrees of the server direction. That
            // means a dot product of at least cos(5°), about 0.9962.
            const float MaximumAimAngleRadians = 5f * Mathf.PI / 180f;
            float minimumDot = Mathf.Cos(MaximumAimAngleRadians);
            float clientAimDot = Vector3.Dot(action.Aim / aimMagnitude, serverAim);
            if (clientAimDot < minimumDot)
            {
                return false;
            }

            request = new AuthoritativeCombatQueryRequest(
                factionId,
                action.ActionSequence,
                action.ClientTick,
                serverTick,
                action.Kind,
                motor.Position + (Vector3.up * StrikeEyeHeight),
                serverAim,
                action.Yaw,
                action.Pitch,
                StrikeRange,
                StrikeRadius);
            return true;
        }

        /// <summary>
        /// Applies one hit and always records a Hit result, even when the target is stale or on the
        /// sender's own faction. In that case gameplayApplied stays false. Sender is non-null here
        /// because Process has already rejected null senders.
        /// </summary>
        private void ApplyHit(PendingAction pending, long serverTick, AuthoritativeCombatTarget target)
        {
            bool gameplayApplied = false;
            bool winterBoarApplied = false;
            // Checks that the query's target data still names a live entity of the same kind,
            // faction and index. Otherwise the hit is counted and no effect is applied.
            if (!IsCurrentTargetBinding(target))
            {
                if (_droppedUnboundTargets < long.MaxValue)
                {
                    _droppedUnboundTargets++;
                }
            }
            else
            {
                switch (target.Kind)
                {
                    case AuthoritativeCombatTargetKind.Boar:
                        gameplayApplied = _match.TryKillBoar(target.TargetIndex);
                        winterBoarApplied = gameplayApplied;
                        break;

                    case AuthoritativeCombatTargetKind.NpcMember:
                        // Hits on the sender's own faction apply no damage. Boars have no faction
                        // and are never skipped this way.
                        if (target.FactionId != pending.Sender.FactionId)
                        {
                            gameplayApplied = _match.TryDamageNpcMember(
                                target.FactionId,
                                target.TargetIndex,
                                out winterBoarApplied);
                        }
                        break;

                    case AuthoritativeCombatTargetKind.HumanChief:
                        if (target.FactionId != pending.Sender.FactionId)
                        {
                            gameplayApplied = _match.TryDamageHumanChief(target.FactionId, out winterBoarApplied);
                        }
                        break;

                    case AuthoritativeCombatTargetKind.HumanMember:
                        // Friendly fire is disabled for all human factions.
                        if (target.FactionId != pending.Sender.FactionId)
                        {
                            gameplayApplied = _match.TryDamageHumanMember(
                                target.FactionId,
                                target.TargetIndex,
                                out winterBoarApplied);
                        }
                        break;
                }
            }

            // Built directly rather than through Result, so the Hit record carries the target and
            // whether each effect was applied.
            _stepResults.Add(new AuthoritativeCombatActionResult(
                CombatActionResultKind.Hit,
                CombatActionRejection.None,
                pending.Sender.ConnectionId,
                pending.Sender.FactionId,
                pending.Action.ActionSequence,
                pending.Action.ClientTick,
                serverTick,
                pending.Action.Pitch,
                target,
                gameplayApplied,
                winterBoarApplied));
        }

        /// <summary>
        /// Resolves the target's entity id in the match and requires the entity's kind, faction and
        /// index to match the query's target data. For example, a boar must have faction -1, and a
        /// chief must have index -1. NPC and human tribe members are told apart by the faction's
        /// NpcControlled flag in the layout.
        /// </summary>
        private bool IsCurrentTargetBinding(AuthoritativeCombatTarget target)
        {
            if (!_match.TryResolveEntity(target.Id, out AuthoritativeMatchEntity entity))
            {
                return false;
            }

            switch (target.Kind)
            {
                case AuthoritativeCombatTargetKind.Boar:
                    return entity.Kind == AuthoritativeEntityKind.Boar &&
                        entity.FactionId == -1 && entity.Index == target.TargetIndex;
                case AuthoritativeCombatTargetKind.NpcMember:
                    return entity.Kind == AuthoritativeEntityKind.TribeMember &&
                        entity.FactionId == target.FactionId && entity.Index == target.TargetIndex &&
                        target.FactionId >= 0 && target.FactionId < _match.PlayerCount &&
                        _match.Layout.GetFaction(target.FactionId).NpcControlled;
                case AuthoritativeCombatTargetKind.HumanChief:
                    return entity.Kind == AuthoritativeEntityKind.Chief &&
                        entity.FactionId == target.FactionId && entity.Index == -1;
                case AuthoritativeCombatTargetKind.HumanMember:
                    return entity.Kind == AuthoritativeEntityKind.TribeMember &&
                        entity.FactionId == target.FactionId && entity.Index == target.TargetIndex &&
                        target.FactionId >= 0 && target.FactionId < _match.PlayerCount &&
                        !_match.Layout.GetFaction(target.FactionId).NpcControlled;
                default:
                    return false;
            }
        }

        private void Reject(PendingAction pending, long serverTick, CombatActionRejection rejection)
        {
            _stepResults.Add(Result(
                CombatActionResultKind.Rejected,
                rejection,
                pending.Sender,
                pending.Action,
                serverTick));
        }

        /// <summary>
        /// Publishes one result while _gate is held. A terminal result converts its reservation
        /// into an outbox entry and, if the outbox is full, evicts the oldest Hit result. A Hit
        /// result is dropped when reserved terminal slots leave no room. For example, with capacity
        /// 256, 250 queued and 6 reserved, a new Hit is dropped.
        /// </summary>
        private void EnqueueResultLocked(AuthoritativeCombatActionResult result)
        {
            if (result.IsTerminal)
            {
                if (_unpublishedTerminalReservations <= 0)
                {
                    throw new InvalidOperationException(
                        "A terminal combat result was published without an admission reservation.");
                }

                _unpublishedTerminalReservations--;
                if (_resultOutbox.Count >= _resultOutboxCapacity && !DropOldestHitResultLocked())
                {
                    throw new InvalidOperationException(
                        "Reserved terminal combat result capacity was exhausted.");
                }

                _resultOutbox.Enqueue(result);
                _terminalResultOutboxCount++;
                return;
            }

            if (_resultOutbox.Count + _unpublishedTerminalReservations >= _resultOutboxCapacity)
            {
                IncrementDroppedResultsLocked();
                return;
            }
            _resultOutbox.Enqueue(result);
        }

        /// <summary>
        /// Refuses when the terminal results queued plus those already promised fill the outbox.
        /// Otherwise it evicts Hit results until a slot is free for the new reservation. The throw
        /// cannot be reached while the counters match the queue, because a full outbox without Hit
        /// results would already have failed the first check.
        /// </summary>
        private bool TryReserveTerminalResultLocked()
        {
            if (_terminalResultOutboxCount + _unpublishedTerminalReservations >= _resultOutboxCapacity)
            {
                return false;
            }

            while (_resultOutbox.Count + _unpublishedTerminalReservations >= _resultOutboxCapacity)
            {
                if (!DropOldestHitResultLocked())
                {
                    throw new InvalidOperationException(
                        "Combat result reservation accounting is inconsistent.");
                }
            }

            _unpublishedTerminalReservations++;
            return true;
        }

        /// <summary>
        /// Publishes a terminal result that has no reservation of its own, used for QueueFull
        /// rejections. It follows the same room rules as a reservation and then enqueues the result
        /// at once. The first loop body returns on its first pass, so it acts as a single check.
        /// </summary>
        private bool TryEnqueueUnreservedTerminalLocked(AuthoritativeCombatActionResult result)
        {
            if (!result.IsTerminal)
            {
                throw new ArgumentException(
                    "Only terminal results can use unreserved admission rejection capacity.",
                    nameof(result));
            }

            while (_terminalResultOutboxCount + _unpublishedTerminalReservations >= _resultOutboxCapacity)
            {
                IncrementDroppedResultsLocked();
                return false;
            }

            while (_resultOutbox.Count + _unpublishedTerminalReservations >= _resultOutboxCapacity)
            {
                if (!DropOldestHitResultLocked())
                {
                    throw new InvalidOperationException(
                        "Combat result admission rejection accounting is inconsistent.");
                }
            }

            _resultOutbox.Enqueue(result);
            _terminalResultOutboxCount++;
            return true;
        }

        /// <summary>
        /// Removes the first non-terminal result in the queue and keeps the order of all the others
        /// by rotating the whole queue once. It returns false when the queue holds only terminal
        /// results.
        /// </summary>
        private bool DropOldestHitResultLocked()
        {
            int count = _resultOutbox.Count;
            bool dropped = false;
            for (int i = 0; i < count; i++)
            {
                AuthoritativeCombatActionResult queuedResult = _resultOutbox.Dequeue();
                if (!dropped && !queuedResult.IsTerminal)
                {
                    dropped = true;
                    IncrementDroppedResultsLocked();
                    continue;
                }
                _resultOutbox.Enqueue(queuedResult);
            }
            return dropped;
        }

        /// <summary>
        /// Saturates at long.MaxValue instead of wrapping.
        /// </summary>
        private void IncrementDroppedResultsLocked()
        {
            if (_droppedResults < long.MaxValue)
            {
                _droppedResults++;
            }
        }

        /// <summary>
        /// Builds a result with no target and no applied effects. A null sender becomes connection
        /// 0 and faction -1, and a null action becomes sequence 0, tick 0 and pitch 0.
        /// </summary>
        private static AuthoritativeCombatActionResult Result(
            CombatActionResultKind kind,
            CombatActionRejection rejection,
            AuthorizedParticipant sender,
            CombatActionEnvelope action,
            long serverTick)
        {
            return new AuthoritativeCombatActionResult(
                kind,
                rejection,
                (ulong)(sender?.ConnectionId ?? 0),
                sender?.FactionId ?? -1,
                (uint)(action?.ActionSequence ?? 0),
                action?.ClientTick ?? 0,
                serverTick,
                action?.Pitch ?? 0f,
                default(AuthoritativeCombatTarget),
                false,
                false);
        }

        /// <summary>
        /// Orders actions by faction, then sequence, then arrival. Arrival numbers are unique, so
        /// no two queued actions compare equal and the sort result does not depend on the sort
        /// algorithm.
        /// </summary>
        private static int ComparePendingActions(PendingAction left, PendingAction right)
        {
            int factionComparison = (left.Sender?.FactionId ?? -1).CompareTo(right.Sender?.FactionId ?? -1);
            if (factionComparison != 0)
            {
                return factionComparison;
            }

            uint leftSequence = (uint)(left.Action?.ActionSequence ?? 0);
            uint rightSequence = (uint)(right.Action?.ActionSequence ?? 0);
            int sequenceComparison = leftSequence.CompareTo(rightSequence);
            return sequenceComparison != 0
                ? sequenceComparison
                : left.ArrivalSequence.CompareTo(right.ArrivalSequence);
        }

        /// <summary>
        /// Field-by-field copies made at admission, so queued actions do not share objects with the
        /// transport.
        /// </summary>
        private static AuthorizedParticipant Copy(AuthorizedParticipant sender)
        {
            return sender == null
                ? null
                : new AuthorizedParticipant
                {
                    FactionId = sender.FactionId,
                    ParticipantId = sender.ParticipantId,
                    ConnectionId = sender.ConnectionId,
                    LeaseGeneration = sender.LeaseGeneration,
                };
        }

        private static CombatActionEnvelope Copy(CombatActionEnvelope action)
        {
            return action == null
                ? null
                : new CombatActionEnvelope
                {
                MatchEpoch = action.MatchEpoch,
                ActionSequence = action.ActionSequence,
                ClientTick = action.ClientTick,
                Kind = action.Kind,
                Yaw = action.Yaw,
                Pitch = action.Pitch,
                Aim = action.Aim,
                };
        }

        private static bool IsFinite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        /// <summary>
        /// An admitted action together with its arrival number. The instance is moved unchanged
        /// between the queue, the drain list and the deferred list.
        /// </summary>
        private sealed class PendingAction
        {
            public PendingAction(
                AuthorizedParticipant sender,
                CombatActionEnvelope action,
                long arrivalSequence)
            {
                Sender = sender;
                Action = action;
                ArrivalSequence = arrivalSequence;
            }

            public AuthorizedParticipant Sender { get; }
            public CombatActionEnvelope Action { get; }
            public long ArrivalSequence { get; }
        }
    }
}
