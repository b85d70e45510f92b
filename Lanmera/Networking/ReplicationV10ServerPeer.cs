/*
 * Keeps per-viewer replication state on the server and turns authoritative entity lists into
 * baseline, delta and motion packets. BeginBaseline encodes an absolute snapshot and decodes its
 * own packets so an acknowledgement tracker knows what the client must confirm. BuildDelta and
 * BuildAbsoluteMotion do nothing until that tracker reports acknowledged. Each state list is
 * checked and sorted into scratch dictionaries, which CommitScratchViews swaps in only after
 * encoding has succeeded, so a throw leaves the previous views untouched. Motion is checked
 * against the committed views and trimmed to a per-call budget, and ResetForDisconnect clears the
 * views so that a new baseline is needed.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    public sealed class ReplicationV10ServerPeer
    {
        /// <summary>
        /// One cap used three ways: the number of states per call, the number of motion samples per
        /// call, and the size of the retired-identity history.
        /// </summary>
        private const int MaximumRetiredIdentities = 4096;

        private readonly ulong _epoch;
        private readonly ReplicationV10Viewer _viewer;
        private readonly IReplicationV10VisibilityFilter _visibility;
        private readonly IReplicationV10InterestSource _interest;

        private readonly List<ReplicationV10EntityState> _scratchOverlaidStates = new List<ReplicationV10EntityState>();
        /// <summary>
        /// Marks a state dormant only when an interest source exists, the viewer has a faction, the
        /// entity is alive and not already dormant, and the source reports it dormant for that
        /// faction; any other state is returned unchanged.
        /// </summary>
        private ReplicationV10EntityState ApplyInterestOverlay(in ReplicationV10EntityState state)
        {
            if (_interest == null || state.Dormant || !_viewer.HasFaction) return state;
            if (state.Metadata.Lifecycle != EntityLifecycleState.Alive) return state;
            if (!_interest.IsDormantFor(_viewer.FactionId, state.Metadata.Id)) return state;
            return state.WithDormant(true);
        }
        private readonly List<ReplicationV10MotionSample> _scratchSendableMotion = new List<ReplicationV10MotionSample>();
        private readonly List<ReplicationV10MotionSample> _scratchBudgetedMotion = new List<ReplicationV10MotionSample>();
        /// <summary>
        /// Start position for the rotational share of the motion budget, carried from call to call
        /// so that the rotation walks through the list over time.
        /// </summary>
        private int _budgetCursor;
        /// <summary>
        /// Work arrays indexed like the candidate list. They only grow, and loops stop at the
        /// candidate count, so stale entries past it are never read.
        /// </summary>
        private float[] _budgetDistances = Array.Empty<float>();
        private bool[] _budgetChosen = Array.Empty<bool>();
        private ReplicationV10BaselineAckTracker _acknowledgement;
        private ulong _baselineId;
        /// <summary>
        /// -1 means no baseline has set a revision yet, which turns off the lower-bound check in
        /// BeginBaseline.
        /// </summary>
        private long _lastRevision = -1;
        /// <summary>
        /// Entities the viewer could see in the last committed view, keyed by id; BuildDelta diffs
        /// against these.
        /// </summary>
        private Dictionary<EntityId, ReplicationV10EntityState> _known = new Dictionary<EntityId, ReplicationV10EntityState>();
        /// <summary>
        /// Every entity in the last committed list, visible or not, holding its overlaid state;
        /// motion samples are checked against these.
        /// </summary>
        private Dictionary<EntityId, ReplicationV10EntityState> _observed = new Dictionary<EntityId, ReplicationV10EntityState>();
        /// <summary>
        /// Whole-entity and owner-private visibility for every observed id; BuildDelta requires
        /// both to stay the same until the next baseline.
        /// </summary>
        private Dictionary<EntityId, bool> _observedVisibility = new Dictionary<EntityId, bool>();
        private Dictionary<EntityId, bool> _observedPrivateVisibility
            = new Dictionary<EntityId, bool>();
        /// <summary>
        /// Built on each call and then swapped with the live dictionaries above by
        /// CommitScratchViews.
        /// </summary>
        private Dictionary<EntityId, ReplicationV10EntityState> _scratchKnown = new Dictionary<EntityId, ReplicationV10EntityState>();
        private Dictionary<EntityId, ReplicationV10EntityState> _scratchObserved = new Dictionary<EntityId, ReplicationV10EntityState>();
        private Dictionary<EntityId, bool> _scratchVisibility = new Dictionary<EntityId, bool>();
        private Dictionary<EntityId, bool> _scratchPrivateVisibility
            = new Dictionary<EntityId, bool>();
        private readonly List<ReplicationV10Delta> _scratchDeltas = new List<ReplicationV10Delta>();
        private readonly List<EntityId> _scratchNewlyRetired = new List<EntityId>();
        private readonly HashSet<EntityId> _scratchMotionSeen = new HashSet<EntityId>();
        /// <summary>
        /// Ids that have dropped out of the observed list since the last baseline; they may not
        /// come back before a new baseline clears this set.
        /// </summary>
        private readonly HashSet<EntityId> _retired = new HashSet<EntityId>();

        public ReplicationV10ServerPeer(
            ulong epoch,
            ReplicationV10Viewer viewer,
            IReplicationV10VisibilityFilter visibility,
            IReplicationV10InterestSource interest = null)
        {
            // Zero is rejected, so a peer always has a non-zero epoch.
            if (epoch == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(epoch));
            }
            _epoch = epoch; _viewer = viewer;
            _visibility = visibility ?? throw new ArgumentNullException(nameof(visibility));
            _interest = interest;
        }

        public ulong Epoch => _epoch;
        public ulong BaselineId => _baselineId;
        public long LastRevision => _lastRevision;
        public bool BaselineAcknowledged => _acknowledgement?.IsAcknowledged == true;
        public int KnownEntityCount => _known.Count;
        /// <summary>
        /// Counts _observedVisibility, which has an entry for every observed id, including entities
        /// the viewer cannot see.
        /// </summary>
        public int ObservedEntityCount => _observedVisibility.Count;
        public int RetiredIdentityCount => _retired.Count;
        /// <summary>
        /// Total candidate slots the rotation has inspected, summed over all calls.
        /// </summary>
        public long MotionBudgetCursorTravel { get; private set; }

        public int LastMotionRecordsSent { get; private set; }

        public long MotionRecordsSentTotal { get; private set; }

        /// <summary>The viewer's connection was terminated. Every prior acknowledgement is void.</summary>
        public void ResetForDisconnect()
        {
            // _baselineId, _lastRevision, the budget cursor and MotionRecordsSentTotal stay as
            // they are, so the next BeginBaseline still needs a larger baseline id and a revision
            // no lower than the last.
            _acknowledgement = null; _known.Clear(); _observed.Clear();
            _observedVisibility.Clear(); _observedPrivateVisibility.Clear();
            _retired.Clear();
            LastMotionRecordsSent = 0;
        }

        /// <summary>Encodes a new absolute baseline.</summary>
        public IReadOnlyList<byte[]> BeginBaseline(
            ulong baselineId,
            long revision,
            IReadOnlyList<ReplicationV10EntityState> states)
        {
            // Baseline ids must strictly increase; after baseline 5, id 5 is rejected and 6 is
            // accepted. The values 0 and ulong.MaxValue are never allowed.
            if (baselineId == 0 || baselineId == ulong.MaxValue || baselineId <= _baselineId)
            {
                throw new ArgumentOutOfRangeException(nameof(baselineId));
            }
            // && binds tighter than ||, so the lower bound only applies once a revision exists. An
            // equal revision is allowed: after revision 10, revision 10 passes and 9 throws.
            if (revision < 0 || revision == long.MaxValue || _lastRevision >= 0
                && revision < _lastRevision)
            {
                throw new ArgumentOutOfRangeException(nameof(revision));
            }
            if (states == null) throw new ArgumentNullException(nameof(states));

            var known = _scratchKnown;
            var observed = _scratchObserved;
            var visibility = _scratchVisibility;
            var privateVisibility = _scratchPrivateVisibility;
            known.Clear(); observed.Clear(); visibility.Clear(); privateVisibility.Clear();
            // false skips every check against earlier views and retired ids, because a baseline
            // replaces the client's whole picture.
            BuildStateViews(states, known, observed, visibility, privateVisibility, false);
            IReadOnlyList<ReplicationV10EntityState> encodedStates = states;
            // BuildStateViews applies the same overlay when it stores states, so the encoded
            // baseline and the committed _observed dormancy agree.
            if (_interest != null)
            {
                _scratchOverlaidStates.Clear();
                for (int i = 0; i < states.Count; i++)
                {
                    var overlaid = states[i];
                    _scratchOverlaidStates.Add(ApplyInterestOverlay(in overlaid));
                }
                encodedStates = _scratchOverlaidStates;
            }
            IReadOnlyList<byte[]> packets = ReplicationV10Codec.EncodeBaseline(
                _epoch, baselineId, revision, encodedStates, _viewer, _visibility);
            // Decodes and reassembles the packets just encoded to get the snapshot the client is
            // expected to acknowledge. It throws before anything is committed.
            var expected = AssembleBaseline(packets, _epoch, baselineId);
            // The commit comes only after encoding and assembly succeed, so an exception in either
            // leaves the old views in place.
            CommitScratchViews();
            _retired.Clear();
            _baselineId = baselineId; _lastRevision = revision;
            // Replacing the tracker drops any acknowledgement of the previous baseline;
            // BaselineAcknowledged stays false until the new tracker reports acknowledged.
            _acknowledgement = new ReplicationV10BaselineAckTracker(expected);
            return packets;
        }

        public bool AcceptBaselineAcknowledgement(ReplicationV10BaselineAck acknowledgement)
        {
            return _acknowledgement?.Accept(acknowledgement) == true;
        }

        public IReadOnlyList<byte[]> BuildDelta(IReadOnlyList<ReplicationV10EntityState> states)
        {
            // Returns before the null check, so until acknowledgement even a null list yields an
            // empty result and changes no state.
            if (!BaselineAcknowledged) return Array.Empty<byte[]>();
            if (states == null) throw new ArgumentNullException(nameof(states));

            var known = _scratchKnown;
            var observed = _scratchObserved;
            var visibility = _scratchVisibility;
            var privateVisibility = _scratchPrivateVisibility;
            known.Clear(); observed.Clear(); visibility.Clear(); privateVisibility.Clear();
            BuildStateViews(states, known, observed, visibility, privateVisibility, true);
            var deltas = _scratchDeltas; deltas.Clear();
            // Walks the currently visible entities. Ones already known are diffed; new ones that
            // are alive get a delta carrying every field mask. A new entity that arrives already
            // despawned gets no delta, but it is still committed into _known.
            foreach (var pair in known)
            {
                if (_known.TryGetValue(pair.Key, out var before))
                {
                    // Kind or owner changing under the same id throws before any packet is built.
                    if (before.Metadata.Kind != pair.Value.Metadata.Kind
                        || before.Metadata.Owner != pair.Value.Metadata.Owner)
                    {
                        throw new InvalidOperationException(
                            "Entity kind and owner are immutable within one generation.");
                    }
                    if (before.Metadata.Lifecycle == EntityLifecycleState.Despawned)
                    {
                        if (pair.Value.Metadata.Lifecycle == EntityLifecycleState.Alive)
                        {
                            throw new InvalidOperationException(
                                "A despawned identity cannot return to life; use a new generation.");
                        }
                    }
                    // Adds a delta only when the differ reports a change, so unchanged entities
                    // add nothing.
                    if (ReplicationV10StateDiffer.TryCreateDelta(before, pair.Value, out var delta))
                    {
                        deltas.Add(delta);
                    }
                }
                else if (pair.Value.Metadata.Lifecycle == EntityLifecycleState.Alive)
                {
                    deltas.Add(new ReplicationV10Delta(pair.Value,
                        ReplicationV10FieldMask.EntityKind
                        | ReplicationV10FieldMask.Owner
                        | ReplicationV10FieldMask.Lifecycle
                        | ReplicationV10FieldMask.Health
                        | ReplicationV10FieldMask.Dormant
                        | ReplicationV10FieldMask.LogicalIndex
                        | ReplicationV10FieldMask.PublicStatePayload
                        | ReplicationV10FieldMask.OwnerPrivateInventory
                        | ReplicationV10FieldMask.OwnerPrivateCommandSequence
                        | ReplicationV10FieldMask.OwnerPrivateStatePayload));
                }
            }
            // Entities known last time but missing from the visible list now. Visibility flips
            // already throw in BuildStateViews, so a missing entity has left the list entirely.
            foreach (var pair in _known)
            {
                if (known.ContainsKey(pair.Key)) continue;
                if (pair.Value.Metadata.Lifecycle == EntityLifecycleState.Alive)
                {
                    var before = pair.Value.Metadata;
                    var tombstoneMetadata = new AuthoritativeEntityMetadata(
                        before.Id, before.Kind, before.Owner,
                        EntityLifecycleState.Despawned);
                    // Synthesised tombstone: despawned and dormant, with index -1 and no payloads.
                    // The mask sends only Lifecycle and Dormant. Entities that were already
                    // despawned vanish without a tombstone.
                    var tombstone = new ReplicationV10EntityState(tombstoneMetadata,
                        pair.Value.Health, true,
                        pair.Value.OwnerPrivate, -1, null, null);
                    deltas.Add(new ReplicationV10Delta(tombstone,
                        ReplicationV10FieldMask.Lifecycle | ReplicationV10FieldMask.Dormant));
                }
            }
            // Any previously observed id missing from the new list, visible or not, becomes
            // retired, but only after the commit below.
            var newlyRetired = _scratchNewlyRetired; newlyRetired.Clear();
            foreach (var pair in _observedVisibility)
            {
                if (!visibility.ContainsKey(pair.Key))
                {
                    // The check runs before each add. With 4095 already retired, the first newly
                    // missing id is accepted and a second one throws, before anything is
                    // committed.
                    if (_retired.Count + newlyRetired.Count >= MaximumRetiredIdentities)
                    {
                        throw new InvalidOperationException(
                            "Retired identity history is full; install a new baseline.");
                    }
                    newlyRetired.Add(pair.Key);
                }
            }
            long nextRevision = _lastRevision;
            IReadOnlyList<byte[]> packets;
            // long.MaxValue is not a valid revision, so once the last revision is MaxValue - 1 the
            // code encodes at the current revision only to see whether anything would be sent. An
            // empty result passes and a non-empty one throws.
            if (_lastRevision == long.MaxValue - 1)
            {
                packets = ReplicationV10Codec.EncodeDelta(_epoch, _baselineId,
                    _lastRevision, deltas, _viewer, _visibility);
                if (packets.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Replication revision space is exhausted; start a new epoch.");
                }
            }
            else
            {
                // Example: from revision 10 the delta is encoded as 11. If the encoder returns no
                // packets, the revision stays at 10, so ticks with no changes use up no revision
                // numbers.
                nextRevision = checked(_lastRevision + 1);
                packets = ReplicationV10Codec.EncodeDelta(_epoch, _baselineId,
                    nextRevision, deltas, _viewer, _visibility);
            }
            // Views are committed even when no packets were produced, so silent changes such as
            // tombstone-only entities leaving _known still take effect.
            CommitScratchViews();
            for (int i = 0; i < newlyRetired.Count; i++) _retired.Add(newlyRetired[i]);
            if (packets.Count > 0) _lastRevision = nextRevision;
            return packets;
        }

        private void CommitScratchViews()
        {
            // Swaps references instead of copying. The old live dictionaries become the scratch
            // set and are cleared at the start of the next build.
            var recycledKnown = _known; _known = _scratchKnown; _scratchKnown = recycledKnown;
            var recycledObserved = _observed; _observed = _scratchObserved;
            _scratchObserved = recycledObserved;
            var recycledVisibility = _observedVisibility;
            _observedVisibility = _scratchVisibility; _scratchVisibility = recycledVisibility;
            var recycledPrivateVisibility = _observedPrivateVisibility;
            _observedPrivateVisibility = _scratchPrivateVisibility;
            _scratchPrivateVisibility = recycledPrivateVisibility;
        }

        public IReadOnlyList<byte[]> BuildAbsoluteMotion(
            long simulationTick,
            IReadOnlyList<ReplicationV10MotionSample> samples)
        {
            // Server time is taken as 30 ticks per second; tick 90 gives 3.0.
            return BuildAbsoluteMotion(simulationTick,
                simulationTick * (1.0 / 30.0), samples);
        }

        /// <summary>
        /// Encodes display-only absolute motion, skipping samples whose
        /// dormancy disagrees with the reliable authoritative state.
        /// </summary>
        public IReadOnlyList<byte[]> BuildAbsoluteMotion(
            long simulationTick,
            double serverTime,
            IReadOnlyList<ReplicationV10MotionSample> samples)
        {
            if (!BaselineAcknowledged) return Array.Empty<byte[]>();
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            // Same cap as the state lists; more samples than that throw before any checks.
            if (samples.Count > MaximumRetiredIdentities) throw new ArgumentOutOfRangeException(nameof(samples));
            var seen = _scratchMotionSeen; seen.Clear();
            List<ReplicationV10MotionSample> sendable = null;
            for (int i = 0; i < samples.Count; i++)
            {
                var sample = samples[i];
                // HashSet.Add returns false on a repeat, so the second sample with the same id
                // throws.
                if (!seen.Add(sample.Id))
                {
                    throw new ArgumentException("Motion contains a duplicate entity identity.", nameof(samples));
                }
                // Looked up in _observed, so samples for entities the viewer cannot see are
                // allowed here; visibility is checked further down.
                if (!_observed.TryGetValue(sample.Id, out var baselineState))
                {
                    throw new InvalidOperationException("Motion may reference only entities in the acknowledged baseline.");
                }
                if (baselineState.Metadata.Lifecycle != EntityLifecycleState.Alive
                    || baselineState.Metadata.Kind != sample.Kind
                    || baselineState.Metadata.Owner != sample.Owner)
                {
                    throw new InvalidOperationException("Motion metadata disagrees with reliable authoritative state.");
                }
                // A dormancy mismatch drops the sample instead of throwing, and the sample also
                // skips the visibility check.
                if (baselineState.Dormant != sample.Dormant)
                {
                    if (sendable == null)
                    {
                        // The first dropped sample starts the filtered list and copies every
                        // earlier sample into it; later accepted samples are appended. For A, B, C
                        // with only B mismatched the result is A, C. With no mismatches the
                        // caller's list is used as is.
                        sendable = _scratchSendableMotion; sendable.Clear();
                        for (int previous = 0; previous < i; previous++) sendable.Add(samples[previous]);
                    }
                    continue;
                }

                sendable?.Add(sample);
                // Visibility is asked for again and must equal the value stored at the last
                // commit, otherwise the call throws.
                bool visible = _visibility.IsEntityVisible(_viewer, sample.Id, sample.Kind, sample.Owner);
                if (!_observedVisibility.TryGetValue(sample.Id, out bool baselineVisibility)
                    || visible != baselineVisibility)
                {
                    throw new InvalidOperationException(
                        "Whole-entity visibility changes require a new baseline.");
                }
            }
            IReadOnlyList<ReplicationV10MotionSample> submitted
                = sendable ?? samples;
            IReadOnlyList<ReplicationV10MotionSample> chosen
                = ApplyMotionBudget(submitted);
            // Counts only chosen samples that are non-dormant and visible to this viewer; the
            // sent-record counters come from this count.
            int recordsSent = 0;
            for (int i = 0; i < chosen.Count; i++)
            {
                var encoded = chosen[i];
                if (!encoded.Dormant
                    && _visibility.IsEntityVisible(
                        _viewer, encoded.Id, encoded.Kind, encoded.Owner))
                {
                    recordsSent++;
                }
            }
            LastMotionRecordsSent = recordsSent;
            MotionRecordsSentTotal += recordsSent;
            return ReplicationV10Codec.EncodeAbsoluteMotion(_epoch, _baselineId,
                simulationTick, serverTime, chosen, _viewer, _visibility);
        }

        /// <summary>
        /// Caps non-dormant motion at 48. Every non-dormant Chief is always kept, so the result can
        /// go over 48. Up to 8 slots are held back for rotation, nearest entities fill the rest,
        /// and then the rotation takes unchosen non-dormant samples starting at the cursor. Dormant
        /// samples are never chosen once the cap applies.
        /// </summary>
        private IReadOnlyList<ReplicationV10MotionSample> ApplyMotionBudget(
            IReadOnlyList<ReplicationV10MotionSample> candidates)
        {
            const int activeBudget = 48;
            int active = 0;
            for (int i = 0; i < candidates.Count; i++) if (!candidates[i].Dormant) active++;
            // When 48 or fewer samples are active, the list is returned unchanged, dormant samples
            // included, and the cursor does not move.
            if (active <= activeBudget) return candidates;
            if (_budgetDistances.Length < candidates.Count)
            {
                _budgetDistances = new float[candidates.Count];
                _budgetChosen = new bool[candidates.Count];
            }

            // The viewer's own faction Chief becomes the distance center; if there are several,
            // the last one wins. Without one, distances are measured from the origin.
            var viewerX = 0f; var viewerZ = 0f; bool hasViewerCenter = false;
            int chosenCount = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (_viewer.HasFaction
                    && candidate.Kind == AuthoritativeEntityKind.Chief
                    && candidate.Owner.Kind == EntityOwnerKind.Faction
                    && candidate.Owner.FactionId == _viewer.FactionId)
                {
                    viewerX = candidate.X;
                    viewerZ = candidate.Z;
                    hasViewerCenter = true;
                }
                bool mandatory = !candidate.Dormant
                    && candidate.Kind == AuthoritativeEntityKind.Chief;
                _budgetChosen[i] = mandatory;
                if (mandatory) chosenCount++;
            }
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                // Dormant samples get infinite distance, so the nearest-first loop never picks
                // them.
                if (candidate.Dormant) { _budgetDistances[i] = float.PositiveInfinity; continue; }
                float dx = hasViewerCenter ? candidate.X - viewerX : candidate.X;
                float dz = hasViewerCenter ? candidate.Z - viewerZ : candidate.Z;
                _budgetDistances[i] = dx * dx + dz * dz;
            }

            // Example: 3 Chiefs chosen means 8 reserved and a proximity limit of 40, so 37 nearest
            // samples are added. With 45 Chiefs, 3 are reserved and the limit is 45; with 50, none
            // are reserved and the Chiefs alone go over the cap.
            int proximityReserved = Math.Min(8, Math.Max(0, activeBudget - chosenCount));
            int proximityLimit = activeBudget - proximityReserved;
            while (chosenCount < proximityLimit)
            {
                int nearest = -1;
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (_budgetChosen[i]) continue;
                    if (nearest < 0 || _budgetDistances[i] < _budgetDistances[nearest]) nearest = i;
                }
                // Stops early when every candidate is chosen or only dormant ones remain.
                if (nearest < 0 || float.IsPositiveInfinity(_budgetDistances[nearest])) break;
                _budgetChosen[nearest] = true;
                chosenCount++;
            }

            // Bounded by the unchosen count, but some unchosen samples may be dormant, so the
            // rotation can fill fewer slots than this.
            int rotational = Math.Min(proximityReserved,
                candidates.Count - chosenCount);
            if (rotational > 0)
            {
                // Taking the modulo copes with the candidate count changing between calls.
                int start = _budgetCursor % candidates.Count;
                int inspected = 0;
                for (int offset = 0; rotational > 0 && offset < candidates.Count; offset++)
                {
                    int index = (start + offset) % candidates.Count;
                    inspected++;
                    if (_budgetChosen[index] || candidates[index].Dormant) continue;
                    _budgetChosen[index] = true;
                    chosenCount++;
                    rotational--;
                }
                MotionBudgetCursorTravel += inspected;
                // The cursor moves past every slot inspected, chosen or skipped. With 60
                // candidates, cursor 55 and 8 picks found in 10 inspections, the next start is 5.
                _budgetCursor = (start + inspected) % candidates.Count;
            }

            // Output keeps the input order, not the order in which samples were chosen.
            _scratchBudgetedMotion.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                if (_budgetChosen[i]) _scratchBudgetedMotion.Add(candidates[i]);
            }
            return _scratchBudgetedMotion;
        }

        /// <summary>
        /// Checks one state list and fills the four given dictionaries: every state goes into
        /// observed and the two visibility maps, and only visible states go into the visible map.
        /// The stored states already carry the interest overlay. compareVisibility turns on the
        /// checks against the committed views and the retired set.
        /// </summary>
        private void BuildStateViews(
            IReadOnlyList<ReplicationV10EntityState> states,
            Dictionary<EntityId, ReplicationV10EntityState> visible,
            Dictionary<EntityId, ReplicationV10EntityState> observed,
            Dictionary<EntityId, bool> visibilityByEntity,
            Dictionary<EntityId, bool> privateVisibilityByEntity,
            bool compareVisibility)
        {
            if (states.Count > MaximumRetiredIdentities) throw new ArgumentOutOfRangeException(nameof(states));
            for (int i = 0; i < states.Count; i++)
            {
                var rawState = states[i];
                // Lifecycle and dormancy are checked on the overlaid state.
                var state = ApplyInterestOverlay(in rawState);
                var id = state.Metadata.Id;
                if (state.Metadata.Lifecycle != EntityLifecycleState.Alive &&
                    state.Metadata.Lifecycle != EntityLifecycleState.Despawned)
                {
                    throw new ArgumentException("Session state lists contain only live entities or despawn tombstones.", nameof(states));
                }
                if (state.Metadata.Lifecycle == EntityLifecycleState.Despawned && !state.Dormant)
                {
                    throw new ArgumentException("Despawn tombstones must be dormant.", nameof(states));
                }
                // Only in delta mode; after a baseline, _retired is empty.
                if (compareVisibility && _retired.Contains(id))
                {
                    throw new InvalidOperationException(
                        "A despawned identity cannot reappear within the same baseline.");
                }
                // Every id enters visibilityByEntity, so it catches duplicates among invisible
                // entities as well.
                if (visibilityByEntity.ContainsKey(id))
                {
                    throw new ArgumentException("Replication state contains a duplicate entity identity.", nameof(states));
                }
                bool isVisible = _visibility.IsEntityVisible(_viewer, id, state.Metadata.Kind, state.Metadata.Owner);
                // Owner-private fields need whole-entity visibility, a viewer faction that owns
                // the entity, and the filter's permission.
                bool privateVisible = isVisible && _viewer.HasFaction
                    && state.Metadata.Owner.Kind == EntityOwnerKind.Faction
                    && state.Metadata.Owner.FactionId == _viewer.FactionId
                    && _visibility.CanSeeOwnerPrivateFields(
                        _viewer, id, state.Metadata.Kind, state.Metadata.Owner);
                if (compareVisibility && _observed.TryGetValue(
                        id, out var observedState)
                    && (observedState.Metadata.Kind != state.Metadata.Kind
                        || observedState.Metadata.Owner != state.Metadata.Owner))
                {
                    throw new InvalidOperationException(
                        "Entity kind and owner are immutable within one generation.");
                }
                // Only ids seen before are compared; a newly appearing id may have either
                // visibility value.
                if (compareVisibility && _observedVisibility.TryGetValue(id, out bool wasVisible)
                    && wasVisible != isVisible)
                {
                    throw new InvalidOperationException(
                        "Whole-entity visibility changes require a new baseline; use dormancy for interest management within a baseline.");
                }
                if (compareVisibility && _observedPrivateVisibility.TryGetValue(
                        id, out bool privateWasVisible)
                    && privateWasVisible != privateVisible)
                {
                    throw new InvalidOperationException(
                        "Owner-private visibility changes require a new baseline.");
                }
                // Add throws on a duplicate key, but the ContainsKey check above has already ruled
                // that out.
                visibilityByEntity.Add(id, isVisible);
                privateVisibilityByEntity.Add(id, privateVisible);
                observed.Add(id, state);
                if (isVisible) visible.Add(id, state);
            }
        }

        private static ReplicationV10BaselineSnapshot AssembleBaseline(
            IReadOnlyList<byte[]> packets,
            ulong epoch,
            ulong baselineId)
        {
            // Feeds each decoded chunk to an assembler bound to this epoch and baseline id. A
            // snapshot that cannot be completed throws.
            var assembler = new ReplicationV10BaselineAssembler(epoch, baselineId);
            for (int i = 0; i < packets.Count; i++)
            {
                assembler.Add(ReplicationV10Codec.DecodeBaselineChunk(packets[i]));
            }
            if (!assembler.TryGetSnapshot(out var snapshot))
            {
                throw new InvalidOperationException("The server failed to assemble its own encoded baseline.");
            }
            return snapshot;
        }
    }
}
