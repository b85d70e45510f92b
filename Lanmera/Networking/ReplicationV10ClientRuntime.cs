/*
 * Wraps one ReplicationV10ClientEndpoint for a single manifest and turns its reliable state into
 * IslandMatchSnapshot values. Receive passes each payload to the endpoint together with a
 * validator; the validator projects the full entity graph and keeps it as a candidate only if it
 * agrees with the manifest. Receive then adopts that candidate as Snapshot only when the peer's
 * baseline or revision actually moved. The returned flags tell the caller whether a baseline was
 * installed, reliable state advanced or a motion batch completed, and the batch is then fetched
 * through TryGetCompletedMotionBatch.
 */
using System;
using System.Collections.Generic;

namespace Lanmera.Networking
{
    // Owns one accepted replication epoch. The manifest is a transport contract
    // and never evidence of entity truth. The endpoint materializes the
    // complete reliable graph first; the island projector then rejects the
    // candidate unless it matches the manifest.
    public sealed class ReplicationV10ClientRuntime
    {
        private readonly ReplicationV10ClientEndpoint _endpoint;
        /// <summary>
        /// Bound once to ValidateReliableCandidate and handed to the endpoint on every Receive.
        /// </summary>
        private readonly Func<IReadOnlyList<ReplicationV10ClientEntity>, bool>
            _reliableStateValidator;
        /// <summary>
        /// Last adopted projection; only Receive replaces it, and ResetForDisconnect clears it.
        /// </summary>
        private IslandMatchSnapshot _snapshot;
        /// <summary>
        /// Set by the validator within a single Receive and cleared at its start, so a projection
        /// from an earlier call is never adopted.
        /// </summary>
        private IslandMatchSnapshot _candidateProjection;
        private readonly ReplicationV10IslandProjection _stateProjection =
            new ReplicationV10IslandProjection();

        public ReplicationV10ClientRuntime(ReplicationV10Manifest manifest)
        {
            Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
            if (!manifest.IsValid)
            {
                throw new ArgumentException(
                    "The replication manifest is invalid.", nameof(manifest));
            }
            _endpoint = new ReplicationV10ClientEndpoint(manifest.EntityEpoch);
            _reliableStateValidator = ValidateReliableCandidate;
        }

        public ReplicationV10Manifest Manifest { get; }
        public ReplicationV10ClientPeer Peer => _endpoint.Peer;
        public IslandMatchSnapshot Snapshot => _snapshot;
        /// <summary>
        /// Needs both the peer's baseline and an adopted snapshot.
        /// </summary>
        public bool HasBaseline => Peer.HasBaseline && _snapshot != null;
        public event Action<string> ProjectionFailed;

        // Number of reliable states that failed projection or disagreed with
        // the manifest and were refused.
        public long ProjectionFailureCount { get; private set; }

        public ReplicationV10ClientUpdate Receive(
            ReplicationV10TransportChannel channel,
            byte[] payload,
            List<byte[]> controlOutput)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (controlOutput == null)
                throw new ArgumentNullException(nameof(controlOutput));

            // Peer state captured before the endpoint runs, used afterwards to tell whether a new
            // baseline or a higher revision was committed.
            bool hadProjection = Peer.HasBaseline;
            ulong previousBaselineId = Peer.InstalledBaselineId;
            long previousRevision = Peer.LastRevision;
            _candidateProjection = null;
            if (!_endpoint.Receive(
                    channel,
                    payload,
                    controlOutput,
                    out int motionBatchesCompleted,
                    _reliableStateValidator))
            {
                return ReplicationV10ClientUpdate.None;
            }

            ReplicationV10ClientUpdate update = ReplicationV10ClientUpdate.None;
            // Example: previous revision 5 and the peer now at 6 under the same baseline id gives
            // reliableRevisionChanged true, and ReliableStateAdvanced because a baseline existed
            // before.
            bool baselineChanged = Peer.HasBaseline &&
                                   Peer.InstalledBaselineId != previousBaselineId;
            bool reliableRevisionChanged = Peer.HasBaseline &&
                                           (baselineChanged ||
                                            Peer.LastRevision >
                                                previousRevision);
            if (Peer.HasBaseline && reliableRevisionChanged != false)
            {
                if (_candidateProjection == null)
                {
                    // The endpoint committed a reliable revision without one
                    // validated projection. Resync rather than publishing
                    // state no callback ever saw.
                    ReportProjectionFailure(
                        $"revision {Peer.LastRevision} committed without a " +
                        "validated projection");
                    Peer.RequireExternalResync();
                    // Control produced by the resync request goes into the same output list the
                    // caller sends.
                    _endpoint.FlushControl(controlOutput);
                    return ReplicationV10ClientUpdate.None;
                }

                _snapshot = _candidateProjection;
                update |= hadProjection
                    ? ReplicationV10ClientUpdate.ReliableStateAdvanced
                    : ReplicationV10ClientUpdate.BaselineInstalled;
            }
            // Motion completion is reported independently of reliable state; the batch stays with
            // the peer until it is fetched.
            if (motionBatchesCompleted > 0)
                update |= ReplicationV10ClientUpdate.MotionBatchCompleted;
            return update;
        }

        public bool TryGetCompletedMotionBatch(out MotionRecordBatch batch)
        {
            return Peer.TryGetCompletedMotionBatch(out batch);
        }

        public void ResetForDisconnect()
        {
            Peer.ResetForDisconnect();
            _snapshot = null;
            _candidateProjection = null;
        }

        // Reliable-state admission is binary: the whole entity graph must
        // project and match the manifest, or the candidate is refused.
        private bool ValidateReliableCandidate(
            IReadOnlyList<ReplicationV10ClientEntity> entities)
        {
            // A graph that cannot be projected is refused and counted before any manifest
            // comparison.
            if (!_stateProjection.TryBuild(
                    entities, out IslandMatchSnapshot candidate))
            {
                ReportProjectionFailure(
                    $"entity graph with {entities.Count} entities failed " +
                    "island projection");
                return false;
            }
            if (!ManifestMatches(candidate))
            {
                ReportProjectionFailure(
                    "projection disagreed with manifest (epoch=" +
                    $"{candidate.MatchEpoch}; layout={candidate.LayoutId}; " +
                    $"players={candidate.PlayerCount})");
                return false;
            }
            _candidateProjection = candidate;
            return true;
        }

        private void ReportProjectionFailure(string reason)
        {
            ProjectionFailureCount++;
            ProjectionFailed?.Invoke(reason);
        }

        private bool ManifestMatches(IslandMatchSnapshot snapshot)
        {
            return snapshot != null &&
                   string.Equals(
                       snapshot.MatchEpoch,
                       Manifest.MatchEpoch,
                       StringComparison.Ordinal) &&
                   string.Equals(
                       snapshot.LayoutId,
                       Manifest.LayoutId,
                       StringComparison.Ordinal) &&
                   snapshot.PlayerCount == Manifest.FactionCount;
        }
    }
}
