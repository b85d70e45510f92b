/*
 * Drives the client side of a multiplayer match: each frame, TickClient advances the telemetry and
 * session clients, moves the motion store's render clock, updates proxies, horde presentation and
 * the HUD cache, and fills per-frame metric windows. When the sample cadence fires, the
 * accumulated windows are turned into one "network_sample" telemetry event, copied into display
 * fields and then cleared by ResetMetricWindow. HandleState takes each authoritative snapshot,
 * resets client state when the match epoch changes, and reconciles the predicted chief against the
 * newest owner motion sample. It also clears prediction history when the chief comes back from
 * being down. Command results, match-start markers and telemetry-context changes arrive through
 * their own handlers and share these counters and windows.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Lanmera.Tribe;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Player;
using Lanmera.Telemetry;
using VoiceEngine.Speech;

namespace Lanmera.Voice
{
    /// <summary>
    /// Separate-client transport, server-only simulation, and replicated presentation.
    ///
    /// <para>Chief motion remains server authoritative with client prediction and reconciliation.</para>
    /// </summary>
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour, IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Message names carry a version suffix, so changing the suffix changes the identifier
        /// itself, not just a label.
        /// </summary>
        private const string CommandMessage = "lanmera/game-command/v2";
        private const string ResultMessage = "lanmera/game-result/v2";
        private const string ReplicationReadyMessage = "lanmera/replication-ready/v10";
        private const string ReplicationManifestMessage = "lanmera/replication-manifest/v10";
        private const string ReplicationBaselineMessage = "lanmera/replication-baseline/v10";
        private const string ReplicationDeltaMessage = "lanmera/replication-delta/v10";
        private const string ReplicationMotionMessage = "lanmera/replication-motion/v10";
        private const string ReplicationControlMessage = "lanmera/replication-control/v10";
        private const string BugModelResourcePath = "Creatures/NetworkBug";
        private const string ChiefInputMessage = "lanmera/chief-input/v5";
        private const string SwingMessage = "lanmera/chief-swing/v2";
        private const string MatchStartMessage = "lanmera/match-start/v1";
        private const string BriefingMessage = "lanmera/briefing-delivered/v1";
        private const double NetworkSampleInterval = 15d;
        private const int MaxSimulationCatchUpSteps = 4;
        /// <summary>
        /// Also the capacity of every per-client BoundedMetricWindow that MetricFor creates.
        /// </summary>
        private const int MaxServerCommandMarkers = 512;
        private const string SoloNpcFactionDisplayName = "Ash Teeth";
        private const double OwnerIntentHoldSeconds = 0.4;

        private static MultiplayerGameplayBridge _instance;
        private UnityEngine.GameObject _bugModelPrefab;
        private bool _bugModelSearched;
        private EntityId _motionStoreOwnerId;
        public static bool ChiefDiagnostics;
        private MultiplayerBootstrap _bootstrap;
        private NetworkManager _network;
        private AuthoritativeIslandMatch _match;
        private AuthoritativeMatchHost _host;
        private AuthoritativeServerRuntime _serverRuntime;
        private AuthoritativeCombatActionRuntime _combatActions;
        private AuthoritativeReplicationV10Runtime _replicationV10;
        private IslandMatchSnapshot _snapshot;
        private IAuthoritativeSessionClient _sessionClient;
        private RemoteAuthoritativeSessionClient _remoteSessionClient;
        private InMemoryAuthoritativeSession _localSession;
        private AuthorizedParticipant _localParticipant;
        private UnityAuthoritativeCollisionWorld _serverCollisionWorld;
        private bool _briefingDeliveryPending;
        private double _nextBriefingSendAt;
        private long _hordeRebuildsAtLastLog;
        private long _hordeRebuildsAtWindowStart;
        private const double NetDiagGapWarnMs = 250d;
        private const double NetDiagWarnCooldownSeconds = 5d;
        /// <summary>
        /// Largest gap seen this window between input batch sends; the sample event reports the
        /// larger of this and the gap still open since the last send.
        /// </summary>
        private double _inputSendGapMsMax;
        private long _inputBatchesSent;
        /// <summary>
        /// These window counters are zeroed by ResetMetricWindow after each emitted sample, so each
        /// reported value covers a single window.
        /// </summary>
        private long _predictionStepsSkipped;
        private int _lastPredictionDeficit;
        private int _inputDeficitTicksMax;
        private bool _leadSeededFromJoinRtt;
        private long _ownerClockRebaseCount;
        private int _inputLeadTicksMax;
        private double _mainThreadHitchMsMax;
        /// <summary>
        /// Read at the start of TickClient, before presentation runs, to decide whether this
        /// frame's render step is recorded.
        /// </summary>
        private bool _hasPriorRenderedMotion;
        /// <summary>
        /// Zeroed at the start of every client frame; after presentation its value is added to
        /// _renderStepCm as that frame's largest step.
        /// </summary>
        private double _currentRenderStepCmMax;
        private double _lastMotionReceivedAt;
        /// <summary>
        /// Seconds gathered since the last ResetMetricWindow; Rate uses it as the denominator and
        /// FlushOpenClientSampleWindow treats zero as nothing to flush.
        /// </summary>
        private double _sampleWindowElapsed;
        private long _simulationStepsWindow;
        private long _serverFrameCount;
        private long _motionProducedCount;
        private long _stateProducedCount;
        /// <summary>
        /// Together with _clientLongFrameCount this gives long_frame_ratio; a window of 900 frames
        /// with 45 over 50 ms reports 0.05.
        /// </summary>
        private long _clientFrameCount;
        private long _clientLongFrameCount;
        private ChiefMotorState _predictedChief;
        private Transform _predictedChiefTransform;
        private Vector2 _pendingChiefAxes;
        private bool _pendingChiefSprint;
        private bool _pendingChiefJump;
        private float _pendingChiefYaw;
        private float _pendingChiefPitch;
        private bool _hasChiefIntentSample;
        private ChiefInputCommand _lastPredictedInput;
        private bool _hasLastPredictedInput;
        private bool _hasPendingAuthoritativeYaw;
        private float _pendingAuthoritativeYaw;
        private uint _clientInputSequence;
        private uint _clientInputTick;
        private uint _clientActionSequence;
        private uint _lastReconciledInputSequence;
        private long _latestServerTick;
        private bool _transportSmokeDiagnostics;
        /// <summary>
        /// ReceiveMatchStart acts only on markers whose generation is strictly greater than this,
        /// so repeated or stale markers do nothing.
        /// </summary>
        private int _lastMatchStartGeneration;
        private int _pendingMatchStartPublicationGeneration;
        private bool _hasAuthoritativeFactionSnapshot;
        private bool _hasAuthoritativeMotionFrame;
        private bool _predictionInitialized;
        /// <summary>
        /// Last ChiefDown value seen for the local faction; HandleState treats a change from true
        /// to false as a respawn.
        /// </summary>
        private bool _ownerAuthoritativeDown;
        /// <summary>
        /// Both correction fields are zeroed on respawn so no leftover smoothing offset is applied
        /// to the revived chief.
        /// </summary>
        private Vector3 _visualCorrectionOffset;
        private float _visualCorrectionRemaining;
        private long _ownerReplayCount;
        private long _ownerCorrectionCount;
        private long _ownerPresentationCorrectionCount;
        private long _ownerHardCorrectionCount;
        private long _ownerForcedResetCount;
        private SessionPhase _observedServerPhase;
        private double _lobbyWaitSeconds;
        private int _countdownStarts;
        private int _countdownCancellations;
        private double _displayReceiveHz;
        private double _displayRenderStepP95;
        private long _displayHolds;
        private double _displayCorrectionP95;
        private long _displayHardCorrections;
        /// <summary>
        /// Set once the first sample has been emitted; the _display fields then keep that window's
        /// values after the metric windows are cleared.
        /// </summary>
        private bool _hasDisplayNetworkSample;
        private CustomMessagingManager _registeredMessagingManager;
        private bool _registeredAsServer;
        /// <summary>
        /// Set by PrepareMultiplayerScene; TickClient calls it only while this is false and a local
        /// faction id (zero or above) has been assigned.
        /// </summary>
        private bool _clientScenePrepared;
        private CharacterController _clientChiefController;
        private CharacterControllerChiefCollision _clientChiefCollision;
        private bool _snapshotReceiptLogged;
        private bool _motionStreamAdvanceLogged;
        private IslandMatchSnapshot _hudSnapshot;
        private string[] _hudRosterColorKeys;
        private string[] _hudRosterNames;
        private SlotPresence[] _hudRosterPresence;
        private Transform _clientLocomotionCollisionRoot;
        private MultiplayerIslandLayout _snapshotLayout;
        private MultiplayerIslandPoint _berryProxyPoint;
        private MultiplayerIslandPoint _woodProxyPoint;
        private MultiplayerIslandPoint _ridgeProxyPoint;
        private MultiplayerIslandPoint _boarProxyPoint;
        private bool _snapshotLayoutLandmarksReady;
        private TribeVisualConfig _tribeVisualConfig;
        private PlaytestTelemetryClient _telemetryClient;
        private MultiplayerTelemetryProducer _telemetry;
        private string _matchId;
        private bool _telemetryMatchStarted;
        /// <summary>
        /// Telemetry context of the current connection, or null while there is no live transport or
        /// faction; SyncClientTelemetryContext emits the disconnect event only when going from
        /// non-null to null.
        /// </summary>
        private TelemetryEventContext _clientAmbientContext;
        /// <summary>
        /// Becomes true on any frame of the current window that sees a gameplay phase and is
        /// cleared by ResetMetricWindow; it gates FlushOpenClientSampleWindow.
        /// </summary>
        private bool _clientGameplayObserved;
        private const double UnansweredOrderSeconds = 6d;

        /// <summary>
        /// Runs once per client frame; ticking the telemetry and session clients first lets
        /// messages they deliver this frame be reflected in the presentation and HUD updates below.
        /// </summary>
        private void TickClient()
        {
            _telemetryClient?.Tick();
            _remoteSessionClient?.Tick();
            TickBriefingDelivery();
            double frameSeconds = Time.unscaledDeltaTime;
            _sampleWindowElapsed += frameSeconds;
            _clientFrameCount++;
            // Frames longer than 50 ms count as long; a 60 ms frame raises both the total and the
            // long-frame count.
            if (frameSeconds > 0.05)
            {
                _clientLongFrameCount++;
            }

            _clientFrameMs.Add(frameSeconds * 1000d);
            if (SessionPhasePolicy.AllowsGameplay(MultiplayerBootstrap.LocalSessionPhase))
            {
                _clientGameplayObserved = true;
            }

            // Scene preparation waits until the bootstrap has assigned a local faction.
            if (!_clientScenePrepared && MultiplayerBootstrap.LocalFactionId >= 0) PrepareMultiplayerScene();

            double estimatedServerTime = EstimatedAuthoritativeServerTime;
            // The returned render tick drives horde presentation for this frame; the clock is
            // advanced from estimated server time plus this frame's unscaled delta.
            double renderTick = _motionStore.AdvanceRenderClock(estimatedServerTime, frameSeconds);
            if (_motionStore.LatestTick >= 0L)
            {
                // Render age is estimated server time minus the latest tick's time at 30 ticks per
                // second, floored at zero: server time 10.0 s and latest tick 297 (9.9 s) record
                // 100 ms.
                _motionRenderAgeMs.Add(Math.Max(
                    0d, estimatedServerTime - _motionStore.LatestTick * (1d / 30d)) * 1000d);
            }

            // Captured before presentation so a render step is recorded only when motion had
            // already been rendered on an earlier frame.
            var hadRenderedMotion = _hasPriorRenderedMotion;
            _currentRenderStepCmMax = 0d;
            SyncClientLocomotionBlockers();
            // Proxies and horde visuals are updated only when presentation is allowed for the
            // current batch-mode setting, while the HUD cache below is refreshed on every frame.
            if (ShouldCreateClientPresentation(Application.isBatchMode))
            {
                ApplySnapshotToProxies();
                ApplyHordeBugPresentation(renderTick);
            }
            UpdateHudCache();
            if (hadRenderedMotion && _motionStore.LatestTick >= 0L)
            {
                _renderStepCm.Add(_currentRenderStepCmMax);
            }

            // Only a separate client process emits network samples, and only on frames where the
            // sample cadence reports its interval has passed.
            if (!MultiplayerBootstrap.IsLocalSessionProcess && _networkSampleCadence.Advance(frameSeconds))
            {
                RecordClientNetworkSample();
            }
        }

        /// <summary>
        /// Decides whether the current window is reported: with no snapshot or no faction it is
        /// discarded, and outside a gameplay phase it is discarded after draining the motion store
        /// stats.
        /// </summary>
        private void RecordClientNetworkSample()
        {
            if (_snapshot == null || MultiplayerBootstrap.LocalFactionId < 0)
            {
                ResetMetricWindow();
                return;
            }

            if (!SessionPhasePolicy.AllowsGameplay(MultiplayerBootstrap.LocalSessionPhase))
            {
                // Stats are taken and thrown away here, alongside the window reset, so counts
                // gathered outside gameplay are not reported in a later window.
                _motionStore.TakeStats();
                ResetMetricWindow();
                return;
            }

            // The context is built fresh for each sample, with the snapshot's match epoch as the
            // match id and the Netcode local client id as the connection id.
            EmitClientNetworkSample(new TelemetryEventContext
            {
                MatchId = _snapshot.MatchEpoch,
                ParticipantId = MultiplayerBootstrap.LocalParticipantId, FactionId = MultiplayerBootstrap.LocalFactionId.ToString(),
                ConnectionId = _network.LocalClientId.ToString(),
                ProtocolVersion = MultiplayerConfiguration.CurrentProtocolVersion.ToString()
            });
        }

        /// <summary>
        /// Takes the motion store and render-clock stats, copies the headline values into the
        /// display fields, records one "network_sample" event and then clears every window for the
        /// next period.
        /// </summary>
        private void EmitClientNetworkSample(TelemetryEventContext context)
        {
            MotionStoreStats motion = _motionStore.TakeStats();
            RenderClockStats clock = _motionStore.TakeRenderClockStats();
            ResolveSelectedPlayerCount(_snapshot.PlayerCount, MultiplayerBootstrap.LocalTargetPlayerCount);
            int targetPlayerCount = TelemetryTargetPlayerCount(null, null, MultiplayerBootstrap.LocalTargetPlayerCount);
            // Display values are copies of this window's numbers; they stay readable after
            // ResetMetricWindow clears the sources below.
            _hasDisplayNetworkSample = true;
            // Rate divides by the window length: 450 motion frames over a 15 s window gives 30.0
            // Hz.
            _displayReceiveHz = Rate(motion.Received);
            _displayRenderStepP95 = Round(_renderStepCm.Percentile(0.95));
            _displayAdaptiveDelayMs = Round(_motionStore.AdaptiveDelay * 1000d);
            _displayHolds = motion.Holds;
            _displayCorrectionP95 = Round(_ownerCorrectionCm.Percentile(0.95));
            _displayHardCorrections = _ownerHardCorrectionCount;
            // Percentiles and maxima cover only samples added since the last reset.
            // input_send_gap_ms_max includes the gap still open since the last send, so a 120 ms
            // maximum with the last batch sent 300 ms ago reports 300. The -1 sentinel for no
            // batch sent adds nothing.
            ClientTelemetryRegistry.Record("network_sample", new JObject
            {
                ["sample_kind"] = "client_motion",
                ["window_ms"] = Round(_sampleWindowElapsed * 1000d),
                ["sample_count"] = motion.Received,
                ["motion_receive_hz"] = Rate(motion.Received),
                ["motion_interarrival_ms_p50"] = Round(_motionInterarrivalMs.Percentile(0.5)), ["motion_interarrival_ms_p95"] = Round(_motionInterarrivalMs.Percentile(0.95)), ["motion_interarrival_ms_max"] = Round(_motionInterarrivalMs.Max),
                ["motion_receive_age_ms_p50"] = Round(_motionReceiveAgeMs.Percentile(0.5)), ["motion_receive_age_ms_p95"] = Round(_motionReceiveAgeMs.Percentile(0.95)), ["motion_receive_age_ms_max"] = Round(_motionReceiveAgeMs.Max),
                ["motion_render_age_ms_p50"] = Round(_motionRenderAgeMs.Percentile(0.5)), ["motion_render_age_ms_p95"] = Round(_motionRenderAgeMs.Percentile(0.95)), ["motion_render_age_ms_max"] = Round(_motionRenderAgeMs.Max),
                ["interpolation_delay_ms"] = Round(_motionStore.AdaptiveDelay * 1000d),
                ["adaptive_delay_ms"] = Round(_motionStore.AdaptiveDelay * 1000d),
                ["netcode_server_buffer_ms"] = Round((_network.NetworkTimeSystem?.ServerBufferSec ?? 0d) * 1000d),
                ["motion_gap_count"] = motion.Gaps,
                ["motion_duplicate_count"] = motion.Duplicates,
                ["motion_out_of_order_count"] = motion.OutOfOrder,
                ["motion_entity_count"] = _motionStore.LiveEntityCount,
                ["target_player_count"] = targetPlayerCount,
                ["layout_id"] = _snapshot.LayoutId,
                ["interpolation_hold_count"] = motion.Holds,
                ["interpolated_count"] = motion.Interpolated,
                ["extrapolated_count"] = motion.Extrapolated,
                ["teleport_reset_count"] = motion.TeleportResets,
                ["render_clock_rewind_count"] = clock.PreventedRewinds,
                ["render_clock_rewind_ms_max"] = Round(clock.MaximumPreventedRewindMs),
                ["client_frame_ms_p95"] = Round(_clientFrameMs.Percentile(0.95)), ["client_frame_ms_max"] = Round(_clientFrameMs.Max), ["long_frame_ratio"] = _clientFrameCount == 0 ? 0d : Round(_clientLongFrameCount / (double)_clientFrameCount),
                ["render_step_cm_p95"] = Round(_renderStepCm.Percentile(0.95)), ["render_step_cm_max"] = Round(_renderStepCm.Max),
                ["owner_replay_count"] = _ownerReplayCount,
                ["owner_correction_count"] = _ownerCorrectionCount,
                ["owner_correction_cm_p50"] = Round(_ownerCorrectionCm.Percentile(0.5)), ["owner_correction_cm_p95"] = Round(_ownerCorrectionCm.Percentile(0.95)), ["owner_correction_cm_max"] = Round(_ownerCorrectionCm.Max),
                ["owner_presentation_correction_count"] = _ownerPresentationCorrectionCount,
                ["owner_presentation_correction_cm_p50"] =
                    Round(_ownerPresentationCorrectionCm.Percentile(0.5)),
                ["owner_presentation_correction_cm_p95"] =
                    Round(_ownerPresentationCorrectionCm.Percentile(0.95)),
                ["owner_presentation_correction_cm_max"] = Round(_ownerPresentationCorrectionCm.Max),
                ["owner_hard_correction_count"] = _ownerHardCorrectionCount,
                ["owner_forced_reset_count"] = _ownerForcedResetCount,
                ["owner_forced_reset_reasons"] = OwnerForcedResetReasonPayload(),
                ["input_send_gap_ms_max"] = Round(Math.Max(_inputSendGapMsMax,
                    _lastInputBatchSentAt >= 0d ? (Time.realtimeSinceStartupAsDouble - _lastInputBatchSentAt) * 1000d : 0d)),
                ["input_batches_sent"] = _inputBatchesSent,
                ["input_lead_ticks"] = _ownerInputClock == null ? 0 : _ownerInputClock.LeadTicks,
                ["input_lead_ticks_max"] = _inputLeadTicksMax,
                ["input_deficit_ticks_max"] = _inputDeficitTicksMax,
                ["prediction_steps_skipped_count"] = _predictionStepsSkipped,
                ["owner_clock_rebase_count"] = _ownerClockRebaseCount,
                ["main_thread_hitch_ms_max"] = Round(_mainThreadHitchMsMax),
                ["telemetry_upload_pass_ms_max"] = Round(
                    ClientTelemetryRegistry.TakeUploadPassMsMax()),
                ["telemetry_pending_batch_count"] =
                    ClientTelemetryRegistry.PendingBatchCount,
                // Null, never 0.0: no per-client loss measurement backs this value.
                ["packet_loss_ratio"] = JValue.CreateNull()
            }, context);
            // Clearing right after the emit makes each event describe one window; a caller that
            // skips this would double-count samples in the next event.
            ResetMetricWindow();
        }

        /// <summary>
        /// Keeps the registry's ambient telemetry context in step with the connection, creating a
        /// new one when match, participant, faction or connection changes and tearing it down on
        /// disconnect.
        /// </summary>
        private void SyncClientTelemetryContext()
        {
            int factionId = MultiplayerBootstrap.LocalFactionId;
            // A dropped transport or a missing faction ends the context, but only once: with no
            // context already set there is nothing to report.
            if (!SessionTransportLive || factionId < 0)
            {
                if (_clientAmbientContext == null)
                {
                    return;
                }
                // The partial window is flushed before the disconnect event while the old context
                // still exists, so its samples are attributed to the connection that produced
                // them.
                FlushOpenClientSampleWindow();
                ClientTelemetryRegistry.Record("participant_disconnected",
                    new JObject { ["reason"] = "local_disconnect" }, _clientAmbientContext);
                _clientAmbientContext = null;
                // Clearing in-flight markers means results arriving after disconnect find no
                // marker and produce no command_resolved event.
                _clientCommandsInFlight.Clear();
                ClientTelemetryRegistry.ClearMatchContext();
                return;
            }

            string matchId = _snapshot?.MatchEpoch;
            string participantId = MultiplayerBootstrap.LocalParticipantId;
            string localFaction = factionId.ToString();
            // The in-process local session has no meaningful Netcode client id, so it reports the
            // fixed connection id "local".
            string connectionId = MultiplayerBootstrap.IsLocalSessionProcess
                ? "local"
                : _network.LocalClientId.ToString();
            TelemetryEventContext current = _clientAmbientContext;
            // Ordinal comparison of all four identifiers avoids replacing an unchanged context; a
            // null match id before the first snapshot compares equal to null, so that state is
            // also stable.
            if (current != null
                && string.Equals(current.MatchId, matchId, StringComparison.Ordinal)
                && string.Equals(current.ParticipantId, participantId, StringComparison.Ordinal)
                && string.Equals(current.FactionId, localFaction, StringComparison.Ordinal)
                && string.Equals(current.ConnectionId, connectionId, StringComparison.Ordinal))
            {
                return;
            }

            // A new object is created rather than the old one being changed, so events already
            // recorded with the previous context keep their values.
            _clientAmbientContext = new TelemetryEventContext
            {
                MatchId = matchId,
                ParticipantId = participantId, FactionId = localFaction, ConnectionId = connectionId,
                ProtocolVersion = MultiplayerConfiguration.CurrentProtocolVersion.ToString()
            };
            ClientTelemetryRegistry.SetMatchContext(_clientAmbientContext);
        }

        /// <summary>
        /// Emits a last sample for the open window, skipped on a server and when no gameplay was
        /// seen, no snapshot or context exists, or no time has accumulated.
        /// </summary>
        private void FlushOpenClientSampleWindow()
        {
            if (_network == null || _network.IsServer || !_clientGameplayObserved ||
                _snapshot == null || _clientAmbientContext == null || _sampleWindowElapsed <= 0d)
            {
                return;
            }

            EmitClientNetworkSample(_clientAmbientContext);
        }

        /// <summary>
        /// A zero-length window yields 0 instead of dividing by zero.
        /// </summary>
        private double Rate(long count)
        {
            return _sampleWindowElapsed <= 0d ? 0d : Round(count / _sampleWindowElapsed);
        }

        /// <summary>
        /// One decimal place with midpoints rounded away from zero: 2.25 becomes 2.3 and -2.25
        /// becomes -2.3.
        /// </summary>
        private static double Round(double value)
        {
            return Math.Round(value, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Casts each integer from 1 to one less than the member count to the enum, so it covers
        /// exactly the members only when their values run 0 to count-1; value 0 is skipped. Reasons
        /// with no rejections are omitted, giving an empty object when none occurred.
        /// </summary>
        private JObject RejectedInputReasonPayload(int factionId)
        {
            var result = new JObject();
            int count = Enum.GetValues(typeof(ChiefInputRejection)).Length;
            for (int i = 1; i < count; i++)
            {
                var reason = (ChiefInputRejection)i;
                long rejected = _factionInputMetrics.RejectionCount(factionId, reason);
                if (rejected > 0L)
                {
                    result[RejectedInputReasonName(reason)] = rejected;
                }
            }
            return result;
        }

        /// <summary>
        /// Array index i is read as the reason with value i; only non-zero counts are added, so an
        /// index with a count but no case in OwnerForcedResetReasonName throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private JObject OwnerForcedResetReasonPayload()
        {
            var result = new JObject();
            for (int i = 0; i < _ownerForcedResetReasons.Length; i++)
            {
                if (_ownerForcedResetReasons[i] > 0L)
                {
                    result[OwnerForcedResetReasonName((OwnerForcedResetReason)i)] =
                        _ownerForcedResetReasons[i];
                }
            }
            return result;
        }

        private static string OwnerForcedResetReasonName(OwnerForcedResetReason reason)
        {
            switch (reason)
            {
                case OwnerForcedResetReason.AuthoritativeTeleport:
                    return "authoritative_teleport";
                case OwnerForcedResetReason.InvalidAuthoritativeState:
                    return "invalid_authoritative_state";
                case OwnerForcedResetReason.CorrectionOverOneMeter:
                    return "correction_over_1m";
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason));
            }
        }

        /// <summary>
        /// Unlisted reasons map to "unknown" rather than throwing.
        /// </summary>
        private static string RejectedInputReasonName(ChiefInputRejection reason)
        {
            switch (reason)
            {
                case ChiefInputRejection.DuplicateOrOldSequence: return "duplicate_or_old_sequence";
                case ChiefInputRejection.LateTick: return "late_tick";
                case ChiefInputRejection.TooOld: return "too_old";
                case ChiefInputRejection.FutureTick: return "future_tick";
                case ChiefInputRejection.AxesNotNormalized: return "axes_not_normalized";
                case ChiefInputRejection.InvalidFlags: return "invalid_flags";
                case ChiefInputRejection.JumpRate: return "jump_rate";
                case ChiefInputRejection.WorldBounds: return "world_bounds";
                case ChiefInputRejection.InvalidState: return "invalid_state";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Creates a per-client window on first use, with MaxServerCommandMarkers capacity, and
        /// stores it; later calls for the same client id return that same instance.
        /// </summary>
        private static BoundedMetricWindow MetricFor(
            IDictionary<ulong, BoundedMetricWindow> metrics, ulong clientId)
        {
            BoundedMetricWindow window;
            if (!metrics.TryGetValue(clientId, out window))
            {
                window = new BoundedMetricWindow(MaxServerCommandMarkers);
                metrics[clientId] = window;
            }
            return window;
        }

        /// <summary>
        /// Clears every window counter and metric buffer for client and server alike; per-client
        /// dictionaries keep their keys and only have their buffers emptied.
        /// </summary>
        private void ResetMetricWindow()
        {
            _sampleWindowElapsed = 0d;
            _serverFrameCount = 0L;
            _simulationStepsWindow = 0L;
            _motionProducedCount = 0L;
            _stateProducedCount = 0L;
            _clientFrameCount = 0L;
            _clientLongFrameCount = 0L;
            _serverFrameMs.Clear();
            _simTickMs.Clear();
            _motionPayloadBytes.Clear();
            foreach (var metrics in _motionPayloadBytesByClient.Values) metrics.Clear();
            _inputReceiveGapMsMax.Clear();
            _inputBatchesReceived.Clear();
            _inputSendGapMsMax = 0d;
            _inputBatchesSent = 0L; _predictionStepsSkipped = 0L; _ownerClockRebaseCount = 0L; _inputLeadTicksMax = 0; _inputDeficitTicksMax = 0; _mainThreadHitchMsMax = 0d;
            // The baseline map is cleared first so disconnected clients drop out, then each
            // connected client's running total of sent motion records is stored as the start value
            // for the new window.
            _motionRecordsSentAtWindowStart.Clear();
            if (_replicationV10 != null && _network != null)
            {
                foreach (ulong clientId in _network.ConnectedClientsIds)
                {
                    _motionRecordsSentAtWindowStart[clientId] = _replicationV10.MotionRecordsSentTotal(clientId);
                }
            }
            foreach (var metrics in _rttMs.Values) metrics.Clear();
            foreach (var metrics in _rttVariationMs.Values) metrics.Clear();
            _motionInterarrivalMs.Clear();
            _motionReceiveAgeMs.Clear();
            _motionRenderAgeMs.Clear();
            _clientFrameMs.Clear();
            _renderStepCm.Clear();
            _ownerCorrectionCm.Clear();
            _ownerPresentationCorrectionCm.Clear();
            _factionInputMetrics.Clear();
            // Render-clock stats are taken and discarded so the next window starts from zero.
            _motionStore.TakeRenderClockStats();
            _clientGameplayObserved = false;
            _ownerReplayCount = 0L; _ownerCorrectionCount = 0L;
            _ownerPresentationCorrectionCount = 0L;
            _ownerHardCorrectionCount = 0L;
            _ownerForcedResetCount = 0L;
            // The reasons array is zeroed in place, keeping its length matched to the reason
            // indices.
            Array.Clear(_ownerForcedResetReasons, 0, _ownerForcedResetReasons.Length);
        }

        /// <summary>
        /// Uses the server's report text, or an authorization description when that is empty,
        /// speaks it as a status line keyed by request id, logs it and records the command
        /// telemetry.
        /// </summary>
        private void HandleCommandResolved(CommandResultEnvelope response)
        {
            string report = string.IsNullOrEmpty(response.Report)
                ? AuthorizationReport(response.Authorization)
                : response.Report;
            _lastCommandStatus = MultiplayerCommandFeedback.Resolution(response.Executed, report);
            // Executed commands are spoken with urgent delivery and everything else with normal
            // delivery.
            CharacterSpeech.SpeakAs(
                "Lanmera",
                _lastCommandStatus,
                "network:" + response.RequestId,
                response.Executed ? Delivery.Urgent : Delivery.Normal);
            Debug.Log("[multiplayer command] request=" + response.RequestId +
                " authorization=" + response.Authorization +
                string.Format(" executed={0}: {1}", response.Executed, report));
            RecordClientCommandResolved(response);
        }

        /// <summary>
        /// Only commands that still have an in-flight marker are reported, and each is reported
        /// once because the marker is removed first; a null request id is looked up as the empty
        /// string.
        /// </summary>
        private void RecordClientCommandResolved(CommandResultEnvelope response)
        {
            string requestId = response.RequestId ?? string.Empty;
            ClientCommandMarker marker;
            if (!_clientCommandsInFlight.TryGetValue(requestId, out marker))
            {
                return;
            }

            _clientCommandsInFlight.Remove(requestId);
            // True when authorization passed; a command that was authorized but not executed is
            // then reported as "gameplay_rejected", while other failures report the lowercased
            // authorization value, or "unknown" when that is null.
            bool policyRejected = string.Equals(response.Authorization,
                CommandAuthorizationResult.Accepted.ToString(), StringComparison.OrdinalIgnoreCase);
            ClientTelemetryRegistry.Record("command_resolved", new JObject
            {
                ["command_id"] = response.RequestId,
                ["verb"] = marker.Verb,
                ["target_kind"] = marker.TargetKind,
                ["outcome"] = response.Executed ? "executed" : "rejected",
                ["latency_ms"] = Round(Math.Max(0d, (Time.realtimeSinceStartupAsDouble - marker.SentAt) * 1000d)),
                ["failure_reason"] = response.Executed ? null :
                    policyRejected ? "gameplay_rejected" : (response.Authorization ?? "unknown").ToLowerInvariant()
            }, null);
        }

        /// <summary>
        /// Snapshots without factions are ignored, and a change of match epoch resets client state
        /// before the new snapshot is adopted.
        /// </summary>
        private void HandleState(IslandMatchSnapshot next)
        {
            if (next?.Factions == null) return;
            if (_snapshot != null &&
                !string.Equals(_snapshot.MatchEpoch, next.MatchEpoch, StringComparison.Ordinal))
            {
                ResetClientSnapshot();
            }
            _snapshot = next;
            RefreshMotionEntityMap();
            DayNightCycle.AuthoritativeDayPhase = next.DayPhase;
            UpdateSnapshotLayoutCache(next);
            UpdateHudCache();

            // Prediction is initialized from the first snapshot that contains the local faction;
            // after that the owner is reconciled against the motion store's owner sample.
            NetworkFactionSnapshot local = LocalFaction;
            if (local != null)
            {
                _hasAuthoritativeFactionSnapshot = true;
                bool ownerAlive = !local.ChiefDown;
                // Respawn means the previous snapshot had the chief down and this one does not; a
                // snapshot that keeps the chief up is not a respawn.
                bool respawned = ownerAlive && _ownerAuthoritativeDown;
                _ownerAuthoritativeDown = local.ChiefDown;
                if (!_predictionInitialized)
                    InitializePrediction(local);
                if (respawned)
                {
                    // Obsolete commands cannot replay into the revived movement model.
                    _predictionHistory.Clear(); _pendingChiefAxes = Vector2.zero;
                    _pendingChiefSprint = false; _pendingChiefJump = false; _hasChiefIntentSample = false;
                    _hasLastPredictedInput = false;
                    _visualCorrectionOffset = Vector3.zero; _visualCorrectionRemaining = 0f;
                    // The -1 sentinels mark no batch sent and no tick reconciled yet, so the
                    // following reconcile is accepted whatever tick the sample carries.
                    _lastInputBatchSentAt = -1d; _lastReconciledSimulationTick = -1L;
                    OwnerMotionSample ownerSample;
                    if (_hasAuthoritativeMotionFrame && _motionStore.TryGetOwnerSample(out ownerSample))
                        ReconcileOwner(in ownerSample);
                }
                else
                {
                    OwnerMotionSample ownerSample;
                    // Outside a respawn, a sample is reconciled only when its tick is newer: with
                    // 120 last reconciled, a sample at tick 120 is skipped and one at 121 is
                    // applied.
                    if (_hasAuthoritativeMotionFrame &&
                        _motionStore.TryGetOwnerSample(out ownerSample) &&
                        ownerSample.Tick > _lastReconciledSimulationTick)
                    {
                        ReconcileOwner(in ownerSample);
                    }
                }
            }


            // The receipt line is logged once per bridge instance, not once per match.
            if (!_snapshotReceiptLogged)
            {
                Debug.Log("[multiplayer] authoritative snapshot received; " +
                    string.Format("epoch={0}; factions={1}",
                    next.MatchEpoch, next.Factions.Length));
                _snapshotReceiptLogged = true;
            }
        }

        /// <summary>
        /// Handles the server's match-start marker: a newer generation restarts motion presentation
        /// and starts a fresh metric window and sample cadence, so the first sample covers only
        /// time since the start.
        /// </summary>
        private void ReceiveMatchStart(ulong senderClientId, FastBufferReader reader)
        {
            var marker = ReadJson<MatchStartMarker>(reader);
            if (marker == null || marker.Generation <= _lastMatchStartGeneration) return;
            _lastMatchStartGeneration = marker.Generation;
            RestartMotionPresentationForMatchStart();
            ResetMetricWindow();
            _networkSampleCadence.Reset();
            Debug.Log(AiConfigLog.Line(AiModelConfigState.AppliedStack ?? AiModelStack.CreateDefault()));
        }

        /// <summary>
        /// Only sets the prepared flag and logs; TickClient relies on the flag so this runs once.
        /// </summary>
        private void PrepareMultiplayerScene()
        {
            _clientScenePrepared = true;
            Debug.Log("[multiplayer] local scene simulation hidden; using authoritative entities.");
        }
    }
}
