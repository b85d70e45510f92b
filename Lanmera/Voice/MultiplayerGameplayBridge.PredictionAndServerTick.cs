/*
 * Runs the owning client's chief prediction and the server's authoritative tick loop. On the
 * client, CaptureChiefIntent stores each frame's input in pending fields. TickOwnerPrediction
 * reads them: it asks the input clock how many fixed ticks are due, steps ChiefMotor once per
 * tick, records each command with its resulting state in the prediction history, sends that
 * history as an input batch, and renders the predicted position plus a fading correction offset.
 * On the server, TickServer builds the match and its runtimes on first use, feeds in slot presence
 * and match starts, and advances fixed steps. It then publishes pending joins, and sends
 * replication motion and state on their own cadences. A join baseline is sent only after the
 * client has signalled ready and a fixed step has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Lanmera.Networking;
using Lanmera.Player;
using Lanmera.Telemetry;

namespace Lanmera.Voice
{
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour,
        IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Only samples input; it never steps the motor. Axes are clamped to unit length and jump
        /// is OR-accumulated. The sample time lets TickOwnerPrediction decide later whether the
        /// intent is still fresh enough to use.
        /// </summary>
        private void CaptureChiefIntent(Transform chief, Vector2 axes, bool sprint,
            bool jump, float headPitch)
        {
            if (chief == null) return;
            // TickOwnerPrediction gets no transform argument, so it moves whichever chief was
            // captured here last.
            _predictedChiefTransform = chief;
            // Server-scheduled yaw is applied before the chief's yaw is read below, so the sampled
            // pending yaw already holds the authoritative facing.
            ApplyPendingAuthoritativeYaw(chief);
            if (!ShouldPredictOwnerMovement(
                CanMove,
                _hasAuthoritativeFactionSnapshot,
                _hasAuthoritativeMotionFrame,
                _predictionInitialized,
                _ownerAuthoritativeDown))
            {
                // When the server reports the owner down after prediction has started, all
                // buffered input is dropped and the chief is pinned to the last predicted
                // position. This keeps a held jump or old axes from carrying over into later
                // ticks.
                if (_ownerAuthoritativeDown && _predictionInitialized)
                {
                    _pendingChiefAxes = Vector2.zero;
                    _pendingChiefSprint = false;
                    _pendingChiefJump = false;
                    _hasChiefIntentSample = false;
                    SetChiefTransform(chief, _predictedChief.Position);
                }
                return;
            }

            _pendingChiefAxes = Vector2.ClampMagnitude(axes, 1f);
            _pendingChiefSprint = sprint;
            // OR keeps a jump pressed between prediction ticks alive until a target step uses it;
            // plain assignment would lose a press made in a frame where no tick was due.
            _pendingChiefJump |= jump;
            _pendingChiefYaw = chief.eulerAngles.y;
            // A NaN or infinite pitch falls back to level, so it never reaches a command.
            _pendingChiefPitch = float.IsFinite(headPitch) ? headPitch : 0f;
            _lastChiefIntentSampleAt = Time.realtimeSinceStartupAsDouble;
            _hasChiefIntentSample = true;
        }

        /// <summary>
        /// Feeds the overload below with the estimated server time, the monotonic real-time clock
        /// and the unscaled frame delta.
        /// </summary>
        private void TickOwnerPrediction()
        {
            TickOwnerPrediction(
                EstimatedAuthoritativeServerTime,
                Time.realtimeSinceStartupAsDouble,
                Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Each call steps zero to four fixed ticks. Ticks before the clock's target tick repeat
        /// the previous command, and only the target tick uses freshly sampled intent. Every
        /// stepped command goes into the prediction history, and the whole history is resent
        /// whenever any tick was stepped.
        /// </summary>
        private void TickOwnerPrediction(double estimatedServerTime, double monotonicTime, float deltaSeconds)
        {
            Transform chief = _predictedChiefTransform;
            if (chief == null) return;
            ApplyPendingAuthoritativeYaw(chief);
            // Besides the gameplay gates, prediction needs an anchored input clock and an
            // authoritative base in the history; without either, no tick is stepped this frame.
            if (!ShouldPredictOwnerMovement(
                    CanMove,
                    _hasAuthoritativeFactionSnapshot,
                    _hasAuthoritativeMotionFrame,
                    _predictionInitialized,
                    _ownerAuthoritativeDown)
                || !_ownerInputClock.HasAnchor
                || !_predictionHistory.HasAuthoritativeBase)
            {
                // Pending input is cleared so it cannot replay once prediction resumes. Rendering
                // still runs with zero steps so the chief follows the predicted state and any
                // correction offset keeps fading.
                _pendingChiefAxes = Vector2.zero;
                _pendingChiefSprint = false;
                _pendingChiefJump = false;
                _hasChiefIntentSample = false;
                if (_predictionInitialized)
                    RenderPredictedChief(chief, deltaSeconds, steps: 0);
                return;
            }

            // Intent is fresh only while the last sample is no older than OwnerIntentHoldSeconds.
            // For example, with a 0.25 s hold and a sample taken 0.3 s ago, the target step sends
            // zero axes, no sprint and no jump.
            bool intentFresh = _hasChiefIntentSample &&
                monotonicTime - _lastChiefIntentSampleAt <= OwnerIntentHoldSeconds;
            if (!intentFresh)
            {
                // Stale input is cleared here too, so catch-up steps that fall back to pending
                // values see zero movement.
                _pendingChiefAxes = Vector2.zero;
                _pendingChiefSprint = false;
                _pendingChiefJump = false;
            }
            // Round-trip time stays zero for an in-process session. Otherwise the transport's RTT
            // to the server client id, in milliseconds, is converted to seconds.
            double roundTripSeconds = 0d;
            if (!MultiplayerBootstrap.IsLocalSessionProcess &&
                _network?.NetworkConfig?.NetworkTransport != null)
            {
                roundTripSeconds =
                    _network.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId) / 1000d;
            }
            // Jitter is the spread between the 95th and 50th percentile motion interarrival times.
            // For example, 48 ms and 33 ms give 15 ms. Math.Max keeps it from going negative.
            double interarrivalJitterMs =
                Math.Max(0d, _motionInterarrivalMs.Percentile(0.95) - _motionInterarrivalMs.Percentile(0.50));
            // True only when a server tick has been seen (non-negative) and it is already past the
            // last locally predicted tick; the sign check makes the unsigned cast safe.
            bool serverProgressed = _latestServerTick >= 0 &&
                (ulong)_latestServerTick > _ownerInputClock.PredictedThroughTick;
            _ownerInputClock.ObserveNetwork(
                roundTripSeconds,
                interarrivalJitterMs / 1000d,
                monotonicTime,
                serverProgressed);
            // Keeps the largest lead seen, for diagnostics only.
            _inputLeadTicksMax = Math.Max(_inputLeadTicksMax, _ownerInputClock.LeadTicks);

            // Fresh intent is applied only on this tick; any earlier due ticks are filler.
            uint targetTick = _ownerInputClock.TargetPredictionTick(estimatedServerTime);
            // At most four ticks are stepped per frame. The deficit is what remains owed. The skip
            // counter grows only when the deficit rises: 2 then 5 adds 3, and a fall adds nothing.
            int steps = _ownerInputClock.StepsDue(estimatedServerTime, maximumSteps: 4, out int deficit);
            _predictionStepsSkipped += Math.Max(0, deficit - _lastPredictionDeficit);
            _lastPredictionDeficit = deficit;
            // Fetched once per frame and shared by every step in the loop.
            IChiefMotorCollision clientCollision = GetClientChiefCollision(chief);
            for (int step = 0; step < steps; step++)
            {
                // The tick comes from the clock and is committed only after the step and history
                // write succeed.
                uint tick = _ownerInputClock.NextTick;
                bool targetStep = tick == targetTick;
                // Filler ticks repeat the last predicted command's axes, or the pending axes
                // before any command exists, so catch-up continues the previous motion instead of
                // stopping it.
                Vector2 axes = targetStep
                    ? intentFresh ? _pendingChiefAxes : Vector2.zero
                    : _hasLastPredictedInput ? _lastPredictedInput.Axes : _pendingChiefAxes;
                bool sprint = targetStep
                    ? intentFresh && _pendingChiefSprint
                    : _hasLastPredictedInput
                        ? (_lastPredictedInput.Flags & ChiefInputFlags.Sprint) != 0
                        : _pendingChiefSprint;
                // Jump is set only on the target step with fresh intent, so one press can never
                // fire on several catch-up ticks.
                bool jump = targetStep && intentFresh && _pendingChiefJump;
                // Yaw and pitch use the same fallback chain as the axes. Filler ticks reuse the
                // last command's finite angle. Otherwise they take the pending sample if it is
                // fresh, or else the predicted yaw and a level pitch.
                float yaw = targetStep
                    ? intentFresh ? _pendingChiefYaw : _predictedChief.Yaw
                    : _hasLastPredictedInput && float.IsFinite(_lastPredictedInput.Yaw)
                        ? _lastPredictedInput.Yaw
                        : intentFresh ? _pendingChiefYaw : _predictedChief.Yaw;
                float pitch = targetStep
                    ? intentFresh ? _pendingChiefPitch : 0f
                    : _hasLastPredictedInput && float.IsFinite(_lastPredictedInput.Pitch)
                        ? _lastPredictedInput.Pitch
                        : intentFresh ? _pendingChiefPitch : 0f;
                // The sequence is pre-incremented, so each command in this session gets a new,
                // higher number than the one before.
                var candidate = new ChiefInputCommand
                {
                    Sequence = ++_clientInputSequence,
                    FixedTick = tick,
                    Axes = axes,
                    Flags = (sprint ? ChiefInputFlags.Sprint : ChiefInputFlags.None)
                        | (jump ? ChiefInputFlags.Jump : ChiefInputFlags.None),
                    Yaw = yaw,
                    Pitch = pitch
                };
                // The start position is kept only for the uncommanded-push diagnostic.
                Vector3 stepStart = _predictedChief.Position;
                // Each step uses the fixed simulation step length, not the frame delta, so the
                // client integrates in the same increments as the server.
                _predictedChief = ChiefMotor.Step(
                    _predictedChief, candidate, MultiplayerBootstrap.SimulationStepSeconds, clientCollision);
                if (ChiefDiagnostics)
                    ReportUncommandedPush(stepStart, _predictedChief.Position, candidate);
                // The history stores each command with the state it produced. It is also the
                // source of the batch sent below.
                _predictionHistory.Add(candidate, _predictedChief);
                _ownerInputClock.Commit(tick);
                _clientInputTick = tick;
                _lastPredictedInput = candidate;
                _hasLastPredictedInput = true;
                // Clearing the accumulated jump only here means a press is used once, on the tick
                // that carried it.
                if (targetStep) _pendingChiefJump = false;
            }
            // Nothing is sent on frames where no tick was stepped.
            if (steps > 0)
            {
                // The batch is rebuilt from the whole history. An in-process session receives it
                // encoded to bytes; a remote session client receives the batch object.
                _sendInputBatch.SetFromHistory(_predictionHistory);
                if (MultiplayerBootstrap.IsLocalSessionProcess)
                    _localSession?.SubmitChiefInput(ChiefInputBatchCodec.Encode(_sendInputBatch));
                else _remoteSessionClient?.SubmitChiefInput(_sendInputBatch);
                // Wall-clock send-gap diagnostic.
                if (_lastInputBatchSentAt >= 0d)
                {
                    // The gap is the wall-clock time between batch sends. A warning fires when it
                    // passes NetDiagGapWarnMs, at most once every five seconds.
                    double gapMs = (monotonicTime - _lastInputBatchSentAt) * 1000d;
                    if (gapMs > _inputSendGapMsMax) _inputSendGapMsMax = gapMs;
                    if (gapMs > NetDiagGapWarnMs &&
                        (_lastNetDiagSendWarnAt < 0d || monotonicTime - _lastNetDiagSendWarnAt >= 5d))
                    {
                        _lastNetDiagSendWarnAt = monotonicTime;
                        UnityEngine.Debug.LogWarning(
                            $"[netdiag] input send gap {gapMs:0}ms; steps={steps}; " +
                            $"lead={_ownerInputClock.LeadTicks}; predTick={_ownerInputClock.PredictedThroughTick}");
                    }
                }
                _lastInputBatchSentAt = monotonicTime;
                _inputBatchesSent++;
            }

            // Rendering runs even when no step was due, so the transform keeps tracking the
            // predicted state and the correction keeps fading.
            RenderPredictedChief(chief, deltaSeconds, steps);
        }

        private void RenderPredictedChief(Transform chief, float deltaSeconds, int steps)
        {
            if (_visualCorrectionRemaining > 0f)
            {
                // Each frame scales the offset by the ratio of new to old remaining time. The
                // product of those ratios equals remaining divided by the initial duration, so the
                // offset shrinks linearly to zero. For example, 0.2 s remaining with a 0.05 s
                // frame scales it by 0.75.
                float duration = _visualCorrectionRemaining;
                _visualCorrectionRemaining = Mathf.Max(0f,
                    _visualCorrectionRemaining - deltaSeconds);
                float remaining = duration <= 0f
                    ? 0f : _visualCorrectionRemaining / duration;
                _visualCorrectionOffset *= remaining;
            }
            // Only the rendered transform carries the correction; the predicted state stays
            // unchanged.
            Vector3 renderedPosition = _predictedChief.Position + _visualCorrectionOffset;
            SetChiefTransform(chief, renderedPosition);
            if (ChiefDiagnostics)
            {
                UnityEngine.Debug.Log(
                    $"[chiefdiag] steps={steps} " +
                    $"pred={Fmt(_predictedChief.Position)} rendered={Fmt(chief.position)} " +
                    $"corr={Fmt(_visualCorrectionOffset)} vel={Fmt(_predictedChief.Velocity)} " +
                    $"grounded={_predictedChief.Grounded} " +
                    $"tick={_clientInputTick} srvTick={_latestServerTick}");
            }
        }

        /// <summary>
        /// The out values are always filled. The return value says whether they mean anything:
        /// prediction must be initialised and a motion frame received.
        /// </summary>
        internal bool TryGetOwnerMotionProbeState(
            out uint acknowledgement,
            out Vector3 predictedPosition,
            out bool grounded)
        {
            acknowledgement = _lastReconciledInputSequence;
            predictedPosition = _predictedChief.Position;
            grounded = _predictedChief.Grounded;
            return _predictionInitialized && _hasAuthoritativeMotionFrame;
        }

        /// <summary>
        /// Owner-local CharacterController motion is predictive presentation, but only after this session has received both its current faction snapshot and motion baseline.
        /// Otherwise the local shell must follow the server's confirmed faction transform instead of advancing from an uninitialized predicted origin.
        /// </summary>
        private static bool ShouldPredictOwnerMovement(
            bool canMove,
            bool hasAuthoritativeFactionSnapshot,
            bool hasAuthoritativeMotionFrame,
            bool predictionInitialized,
            bool authoritativeDown)
        {
            // All five conditions must hold; any one failing stops local stepping.
            return canMove
                && hasAuthoritativeFactionSnapshot
                && hasAuthoritativeMotionFrame
                && predictionInitialized
                && !authoritativeDown;
        }

        /// <summary>
        /// Diagnostic: when a predicted step shifts the chief far
        /// horizontally with no movement input, log which nearby colliders
        /// overlap the chief's capsule.
        /// </summary>
        private static void ReportUncommandedPush(
            Vector3 before, Vector3 after, ChiefInputCommand input)
        {
            // Only horizontal displacement counts. The warning needs more than 5 cm of movement
            // with axes of at most 0.01 length (squared magnitude 1e-4).
            Vector3 delta = after - before;
            delta.y = 0f;
            if (delta.magnitude <= 0.05f || input.Axes.sqrMagnitude > 1e-4f) return;
            // The probe capsule runs from one radius above the start position to height minus
            // radius, which is 0.35 to 1.45 units up.
            const float radius = 0.35f;
            const float height = 1.8f;
            Collider[] hits = Physics.OverlapCapsule(
                before + Vector3.up * radius,
                before + Vector3.up * (height - radius), radius);
            var names = new StringBuilder();
            foreach (Collider c in hits)
            {
                // Destroyed colliders compare equal to null in Unity and are skipped.
                if (c == null) continue;
                if (names.Length > 0) names.Append(", ");
                names.Append(c.name).Append('<').Append(c.GetType().Name).Append('>')
                    .Append(c.isTrigger ? "(trigger)" : "(solid)");
            }
            UnityEngine.Debug.LogWarning(
                $"[chiefdiag] PUSH delta={Fmt(delta)} mag={delta.magnitude:0.000} " +
                $"at={Fmt(before)} overlaps=[{names}]");
        }

        private static string Fmt(Vector3 value)
        {
            // Formats each component to three decimals for diagnostic logs.
            return $"({value.x:0.000},{value.y:0.000},{value.z:0.000})";
        }

        /// <summary>
        /// Matches a whole argument, ignoring case; a substring or a key=value form does not match.
        /// </summary>
        private static bool HasCommandLineArgument(string expected)
        {
            foreach (string actual in Environment.GetCommandLineArgs())
                if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Yaw is normalised into the range 0 to 360: -90 becomes 270 and 725 becomes 5. A
        /// non-finite yaw is ignored and leaves any earlier pending yaw in place.
        /// </summary>
        private void ScheduleAuthoritativeYaw(float yaw)
        {
            if (!float.IsFinite(yaw)) return;
            _pendingAuthoritativeYaw = Mathf.Repeat(yaw, 360f);
            _hasPendingAuthoritativeYaw = true;
        }

        /// <summary>
        /// Replaces only the yaw and keeps pitch and roll. It is one-shot: the flag is cleared once
        /// applied. Returns whether a rotation was written.
        /// </summary>
        private bool ApplyPendingAuthoritativeYaw(Transform chief)
        {
            if (!_hasPendingAuthoritativeYaw || chief == null) return false;
            Vector3 euler = chief.eulerAngles;
            chief.rotation = Quaternion.Euler(
                euler.x, _pendingAuthoritativeYaw, euler.z);
            _hasPendingAuthoritativeYaw = false;
            return true;
        }

        private static void SetChiefTransform(Transform chief, Vector3 position)
        {
            if (chief.TryGetComponent(out CharacterController controller) && controller.enabled)
            {
                // An enabled CharacterController can override a direct
                // position write. Snapshot corrections are authoritative
                // spatial resets, so disable it for the teleport.
                controller.enabled = false;
                chief.position = position;
                controller.enabled = true;
                return;
            }
            // Without an enabled controller, the position is written directly.
            chief.position = position;
        }

        /// <summary>
        /// The collision wrapper is cached per controller. A null chief reuses the cached
        /// controller, and a missing controller returns null. A different controller, or no wrapper
        /// yet, rebuilds the wrapper and reruns presentation isolation.
        /// </summary>
        private IChiefMotorCollision GetClientChiefCollision(Transform chief = null)
        {
            CharacterController controller = chief == null
                ? _clientChiefController
                : chief.GetComponent<CharacterController>();
            if (controller == null) return null;
            if (!ReferenceEquals(controller, _clientChiefController) || _clientChiefCollision == null)
            {
                _clientChiefController = controller;
                _clientChiefCollision = new CharacterControllerChiefCollision(controller);
                IsolateLocalPresentationPhysics();
            }
            return _clientChiefCollision;
        }

        private void IsolateLocalPresentationPhysics()
        {
            // Isolation matters only when this process also hosts the authority, and only once its
            // collision world exists.
            if (!MultiplayerBootstrap.IsLocalSessionProcess || _serverCollisionWorld == null)
                return;
            _serverCollisionWorld.SetPresentationChief(_clientChiefController);
            foreach (Transform proxy in _proxies.Values)
                IsolatePresentationProxyFromServerMotors(proxy != null ? proxy.GetComponent<Collider>() : null);
            // Both blocker arrays are indexed by the berry array's length, so they are expected to
            // be the same length.
            for (int i = 0; i < _clientBerryStationBlockers.Length; i++)
            {
                IsolatePresentationProxyFromServerMotors(_clientBerryStationBlockers[i]);
                IsolatePresentationProxyFromServerMotors(_clientWoodStationBlockers[i]);
            }
        }

        /// <summary>
        /// Presentation proxies must never become CharacterController motors when
        /// the app also hosts an in-process authority.
        /// </summary>
        private void IsolatePresentationProxyFromServerMotors(Collider proxy)
        {
            if (MultiplayerBootstrap.IsLocalSessionProcess && proxy != null)
                _serverCollisionWorld?.IsolatePresentationCollider(proxy);
        }

        /// <summary>
        /// Builds a primitive presentation proxy from its archetype data.
        /// </summary>
        private GameObject CreateProxyFromArchetype(
            ProxyVisualArchetype archetype,
            string name,
            Color color)
        {
            // Collider setup and isolation come before tinting, so the proxy is kept out of server
            // motors as soon as its collider exists.
            GameObject go = GameObject.CreatePrimitive(archetype.Primitive);
            go.name = name;
            ConfigureProxyCollider(go, archetype.Collider);
            go.AddComponent<MultiplayerRenderProxyCollisionIsolation>();
            IsolatePresentationProxyFromServerMotors(go.GetComponent<Collider>());
            var renderer = go.GetComponent<Renderer>();
            // A property block tints this renderer only, writing both common shader colour names.
            // An archetype's fixed colour overrides the caller's colour.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Color proxyColor = archetype.FixedColor ?? color;
            block.SetColor("_Color", proxyColor);
            block.SetColor("_BaseColor", proxyColor);
            renderer.SetPropertyBlock(block);
            // A creation scale is applied only when the archetype defines one.
            if (archetype.CreationScale.HasValue)
                go.transform.localScale = archetype.CreationScale.Value;
            return go;
        }

        private void EnsureServerMatch()
        {
            // An existing match is kept. For a locked session, a layout that no longer matches
            // only logs an error and nothing is rebuilt.
            if (_match is not null)
            {
                MultiplayerSession lockedSession = _bootstrap?.ServerSession;
                if (lockedSession is not null && lockedSession.TargetPlayerCount != 0 &&
                    !string.Equals(
                        _match.LayoutId,
                        SessionKinds.LayoutId(lockedSession.Kind),
                        StringComparison.Ordinal))
                {
                    UnityEngine.Debug.LogError(
                        "[multiplayer] locked session kind does not match the preserved authoritative match layout.");
                }
                return;
            }
            MultiplayerSession session = _bootstrap?.ServerSession;
            // No match is built without a session or with a target player count of zero, so
            // TickServer keeps returning early.
            if (session is null || session.TargetPlayerCount == 0) return;
            ResetServerCombatAdmission();
            _match = new AuthoritativeIslandMatch(
                MultiplayerIslandLayout.ForSessionKind(session.Kind),
                AuthoritativeHordeConfig.FromEnvironment());
            if (_bootstrap?.SmokeCombatArenaRequested == true)
            {
                _match.ApplySmokeCombatArenaChiefRing(2.5f);
                UnityEngine.Debug.Log(
                    "[multiplayer] smoke combat arena active; chief spawns ring the boar ground.");
            }
            // The scene is prepared before the collision world is built from it.
            PrepareMultiplayerScene();
            _serverCollisionWorld = new UnityAuthoritativeCollisionWorld(
                _match,
                transform,
                MultiplayerBootstrap.IsLocalSessionProcess);
            // This must follow collision world creation, because isolation does nothing while that
            // world is null.
            IsolateLocalPresentationPhysics();
            // The phase delegates read the live session phase on every call and use the default
            // phase when there is no session.
            _host = new AuthoritativeMatchHost(
                _match,
                () => SessionPhasePolicy.AllowsGameplay(_bootstrap?.ServerSession?.Phase
                    ?? default(SessionPhase)),
                256,
                null,
                null,
                () => SessionPhasePolicy.AllowsChiefMovement(_bootstrap?.ServerSession?.Phase
                    ?? default(SessionPhase)),
                _serverCollisionWorld,
                this,
                null);
            _combatActions = new AuthoritativeCombatActionRuntime(
                _match,
                session.TargetPlayerCount,
                () => _bootstrap?.ServerSession?.Phase ?? default(SessionPhase),
                _serverCollisionWorld,
                64,
                256,
                IsCurrentParticipantLease);
            _serverRuntime = new AuthoritativeServerRuntime(
                _match,
                _host,
                256,
                256,
                256,
                256,
                _combatActions,
                MaxServerCommandMarkers,
                IsCurrentParticipantLease);
            _replicationV10 = new AuthoritativeReplicationV10Runtime(
                _match,
                _host,
                session.TargetPlayerCount);
            // A faulted stream disconnects only the viewer it belongs to; the match keeps running.
            _replicationV10.PeerFaulted += (connectionId, exception) =>
            {
                UnityEngine.Debug.LogError(
                    "[multiplayer] replication stream faulted for connection " +
                    $"{connectionId}; disconnecting that viewer to protect the match: " +
                    exception.Message);
                _network?.DisconnectClient(connectionId);
            };
            // Telemetry is created only once, whichever of the server or client paths gets there
            // first.
            if (_telemetryClient is null)
            {
                EnsureServerTelemetry();
            }
        }

        private void EnsureServerTelemetry()
        {
            if (_telemetryClient is null)
            {
                // The server client is labelled "dedicated-server" and takes no player name.
                _telemetryClient = new PlaytestTelemetryClient(
                    LanmeraTelemetryConfig.Load(),
                    "dedicated-server",
                    true);
                _telemetry = new MultiplayerTelemetryProducer(_telemetryClient);
            }
        }

        private void EnsureClientTelemetry()
        {
            if (_telemetryClient is null)
            {
                _telemetryClient = new PlaytestTelemetryClient(
                    LanmeraTelemetryConfig.Load(),
                    TelemetryConsent.PlayerName);
                // The client telemetry is registered globally, and the menu's quit hook waits on
                // it to prepare for exit.
                ClientTelemetryRegistry.Register(_telemetryClient);
                PlaytestMenu.PrepareForQuitAsync = _telemetryClient.PrepareForExitAsync;
            }
        }

        private void TickServer()
        {
            EnsureServerMatch();
            // Until a match exists, only telemetry is ticked.
            if (_match is null)
            {
                _telemetryClient?.Tick();
                return;
            }
            double deltaSeconds = Time.unscaledDeltaTime;
            _serverFrameCount++;
            _sampleWindowElapsed += deltaSeconds;
            // Frame timing is recorded every frame for the sample window statistics.
            _serverFrameMs.Add(deltaSeconds * 1000d);

            // Push the authoritative faction-slot presence into the runtime queue.
            MultiplayerSession session = _bootstrap.ServerSession;
            ObserveWarmupPhase(session.Phase, deltaSeconds);
            int presencePlayerCount = _match.PlayerCount;
            IReadOnlyList<FactionSlot> presenceSlots = session.Slots;
            // The loop is bounded by both the match's player count and the session's slot count,
            // so a mismatch can't index past either list.
            for (int i = 0; i < presencePlayerCount && i < presenceSlots.Count; i++)
            {
                _serverRuntime.TryEnqueuePresenceChange(i, presenceSlots[i].Presence);
            }

            // Only a higher generation starts a match, so each start is handled once.
            if (session.MatchStartGeneration > _lastMatchStartGeneration)
            {
                HandleMatchStart(session.MatchStartGeneration);
            }

            // While chief movement is allowed the authoritative match runs on
            // the fixed-step cadence; otherwise it advances a single step per
            // frame.
            bool combatMessagingActive = SessionPhasePolicy.AllowsChiefMovement(session.Phase);
            bool simulated = false;
            if (combatMessagingActive)
            {
                // At most four fixed steps per frame, scaled by the simulation speed.
                float simulationSpeed = MultiplayerBootstrap.ServerSimulationSpeed;
                // The step cap scales with speed and is truncated: speed 1 allows 4 steps, speed 2
                // allows 8, and speed 0.6 allows 2.
                int dueSteps = _simulationCadence.AdvanceSteps(
                    deltaSeconds * simulationSpeed,
                    (int)(4f * simulationSpeed));
                for (int step = 0; step < dueSteps; step++)
                {
                    _simulationStepsWindow++;
                    AdvanceAuthoritativeFixedStepTimed();
                    simulated = true;
                }
            }
            else
            {
                // Resetting the cadence drops leftover accumulated time, so movement phases don't
                // start with a burst of catch-up steps.
                _simulationCadence.Reset();
                AdvanceAuthoritativeFixedStepTimed();
                simulated = true;
            }

            // Runtime outputs are drained every frame, whether or not a step ran.
            DrainAuthoritativeRuntimeOutputs();
            if (simulated)
            {
                // Match starts and join baselines are published only after a
                // fixed step has run.
                PublishAppliedMatchStartIfReady();
                PublishPendingJoins();
            }

            _telemetryClient?.Tick();

            // Motion and state broadcasts run on separate cadences, so either can be sent in a
            // frame without the other.
            if (_motionCadence.Advance(deltaSeconds))
            {
                BroadcastReplicationMotion();
                _motionProducedCount++;
            }

            if (_stateCadence.Advance(deltaSeconds))
            {
                // The snapshot is taken only on state frames and feeds the transition records.
                IslandMatchSnapshot snapshot = _match.Snapshot();
                RecordStateTransitions(snapshot);
                BroadcastReplicationState();
                _stateProducedCount++;
            }
            TickHordeDiagnostics(deltaSeconds);
            // RTT is diagnostic only and never drives gameplay.
            if (_telemetryMatchStarted && _rttSampleCadence.Advance(deltaSeconds))
            {
                CollectRttSamples();
            }
            // Periodic network telemetry samples.
            if (_telemetryMatchStarted && _networkSampleCadence.Advance(deltaSeconds))
            {
                RecordNetworkSamples();
            }
        }

        /// <summary>
        /// Runs one queue-only authoritative step and records its measured
        /// cost.
        /// </summary>
        private void AdvanceAuthoritativeFixedStepTimed()
        {
            // The step is always one thirtieth of a second, whatever the frame delta.
            _simTickStopwatch.Restart();
            _serverRuntime.AdvanceFixedStep(1f / 30f);
            _simTickStopwatch.Stop();
            _simTickMs.Add(_simTickStopwatch.Elapsed.TotalMilliseconds);
        }

        private void TickHordeDiagnostics(double deltaSeconds)
        {
            if (_match is null || !_match.HordeEnabled || !_hordeLogCadence.Advance(deltaSeconds))
            {
                return;
            }

            long rebuilds = _match.HordePathRebuildCount;
            // The rebuild rate divides the count since the last log by ten seconds. For example,
            // 45 rebuilds give 4.5 per second.
            double rebuildsPerSecond = (rebuilds - _hordeRebuildsAtLastLog) / 10d;
            _hordeRebuildsAtLastLog = rebuilds;

            UnityEngine.Debug.Log(
                $"[horde] wave={_match.HordeWaveNumber} bugs={_match.HordeBugCount} " +
                $"tickms_p95={_simTickMs.Percentile(0.95):0.00} " +
                $"tickms_max={_simTickMs.Max:0.00} " +
                $"repaths_per_s={rebuildsPerSecond:0.0}");
        }

        /// <summary>
        /// Handles a client's readiness signal. A client that is already a replication peer gets
        /// the manifest again. Otherwise a join publication is queued unless one is already
        /// pending. Only the server acts, and only for clients with an assigned faction.
        /// </summary>
        private void ReceiveReplicationReady(ulong senderClientId, FastBufferReader reader)
        {
            if (_replicationV10 is null || _network == null || !_network.IsServer)
            {
                return;
            }

            if (!TryGetServerFaction(senderClientId, out int fromPeer))
            {
                return;
            }

            // The ready flag is what PublishPendingJoins checks before sending a baseline.
            _replicationReadyClients.Add(senderClientId);
            if (_replicationV10.HasPeer(senderClientId))
            {
                this.SendJson(ReplicationManifestMessage, senderClientId,
                    _replicationV10.Manifest, NetworkDelivery.ReliableSequenced);
            }
            else if (!_pendingJoinPublications.ContainsKey(senderClientId))
            {
                _pendingJoinPublications[senderClientId] = new PendingJoinPublication(
                    senderClientId, fromPeer, _assignmentKindsByFaction[fromPeer]);
            }
        }

        private void ReceiveReplicationControl(ulong senderClientId, FastBufferReader reader)
        {
            if (_replicationV10 is null ||
                !_replicationV10.HasPeer(senderClientId) ||
                !TryGetServerFaction(senderClientId, out int fromPeer))
            {
                return;
            }
            // Only the unread remainder is copied. Empty payloads and payloads over 1200 bytes are
            // dropped without reply.
            int available = reader.Length - reader.Position;
            if (available <= 0 || available > 1200)
            {
                return;
            }
            var payload = new byte[available];
            reader.ReadBytesSafe(ref payload, available, 0);
            // Comparing acknowledgement before and after this packet lets scenario events flush
            // exactly once, when the baseline first becomes acknowledged.
            bool wasAcknowledged = _replicationV10.IsBaselineAcknowledged(senderClientId);
            var packets = _replicationV10.ReceiveControl(senderClientId, payload);
            bool nowAcknowledged = _replicationV10.IsBaselineAcknowledged(senderClientId);
            if (!wasAcknowledged && nowAcknowledged)
            {
                UnityEngine.Debug.Log(
                    "[multiplayer] replication baseline acknowledged; " +
                    $"client={senderClientId}; faction={fromPeer}; epoch={_replicationV10.Manifest.MatchEpoch}");
                // Queued scenario events flush only once the joiner has acknowledged the baseline.
                FlushPendingScenarioEvents(senderClientId, fromPeer);
            }
            SendReplicationPackets(packets);
        }

        private void PublishReplicationBaseline(ulong clientId, int factionId)
        {
            if (_replicationV10 is null)
            {
                return;
            }

            // The manifest goes out first on a reliable sequenced send, then the peer is
            // registered and its baseline packets are sent.
            this.SendJson(ReplicationManifestMessage, clientId, _replicationV10.Manifest,
                NetworkDelivery.ReliableSequenced);
            SendReplicationPackets(_replicationV10.RegisterPeer(clientId, factionId));
        }

        private void BroadcastReplicationState()
        {
            if (_replicationV10 is null || _replicationV10.PeerCount == 0)
            {
                return;
            }

            SendReplicationPackets(_replicationV10.BuildStateDeltas());
        }

        private void BroadcastReplicationMotion()
        {
            if (_replicationV10 is null || _replicationV10.PeerCount == 0)
            {
                return;
            }

            // Server time is derived from the tick at 30 Hz, so tick 300 is 10 seconds.
            double serverTimeSeconds = ServerTick * (1d / 30d);
            IReadOnlyList<ReplicationV10OutboundPacket> motionPackets = _replicationV10.BuildMotion(
                ServerTick, serverTimeSeconds);
            for (int i = 0; i < motionPackets.Count; i++)
            {
                // Payload sizes are recorded overall and per connection for network telemetry.
                _motionPayloadBytes.Add(motionPackets[i].Payload.Length);
                MetricFor(_motionPayloadBytesByClient,
                    motionPackets[i].ConnectionId).Add(motionPackets[i].Payload.Length);
            }
            SendReplicationPackets(motionPackets);
        }

        // === Replication v1.0 named-message transport =========================

        private void SendReplicationPackets(
            IReadOnlyList<ReplicationV10OutboundPacket> packets)
        {
            // Without a messaging manager, or with no packets, nothing is sent.
            if (_network?.CustomMessagingManager == null || packets == null) return;
            for (int i = 0; i < packets.Count; i++)
            {
                ReplicationV10OutboundPacket packet = packets[i];
                string messageName;
                NetworkDelivery delivery;
                // Baseline and delta packets go reliable sequenced, and motion goes unreliable.
                // Any other channel is skipped.
                switch (packet.Channel)
                {
                    case ReplicationV10TransportChannel.Baseline:
                        messageName = ReplicationBaselineMessage;
                        delivery = NetworkDelivery.ReliableSequenced;
                        break;
                    case ReplicationV10TransportChannel.Delta:
                        messageName = ReplicationDeltaMessage;
                        delivery = NetworkDelivery.ReliableSequenced;
                        break;
                    case ReplicationV10TransportChannel.Motion:
                        messageName = ReplicationMotionMessage;
                        delivery = NetworkDelivery.Unreliable;
                        break;
                    default:
                        continue;
                }
                // The writer is sized to the payload on the temporary allocator and disposed in
                // finally, even if the send throws.
                var writer = new FastBufferWriter(
                    packet.Payload.Length, Allocator.Temp);
                try
                {
                    writer.WriteBytesSafe(packet.Payload);
                    _network.CustomMessagingManager.SendNamedMessage(
                        messageName, packet.ConnectionId, writer, delivery);
                }
                finally { writer.Dispose(); }
            }
        }

        private void OnServerFactionJoined(
            ulong clientId,
            int factionId,
            JoinAssignmentKind assignmentKind)
        {
            EnsureServerMatch();
            MultiplayerSession session = _bootstrap?.ServerSession;
            // A join for a faction index outside the match's player count is logged and ignored.
            if (_match is null || session is null || !IsValidFactionIndex(factionId, _match.PlayerCount))
            {
                UnityEngine.Debug.LogWarning(
                    "[multiplayer] ignored invalid joined faction " +
                    $"{factionId}.");
                return;
            }

            // A mid-combat join also queues a chief discontinuity after the presence change.
            bool joinedMidCombat =
                IsJoinDiscontinuity(assignmentKind);
            _assignmentKindsByFaction[factionId] = assignmentKind;
            _serverRuntime.TryEnqueuePresenceChange(
                factionId,
                SlotPresence.Human);
            if (joinedMidCombat)
            {
                _serverRuntime.TryEnqueueChiefDiscontinuity(factionId);
            }
            // Any earlier pending publication for this client is replaced.
            _pendingJoinPublications[clientId] = new PendingJoinPublication(
                clientId, factionId, assignmentKind);
        }

        private void PublishPendingJoins()
        {
            if (_pendingJoinPublications.Count == 0 || _serverRuntime is null ||
                _network == null)
            {
                return;
            }

            // Pending entries are copied into a list first, because entries are removed from the
            // dictionary during the loop.
            _joinPublicationDrain.Clear();
            foreach (PendingJoinPublication pending in _pendingJoinPublications.Values)
            {
                _joinPublicationDrain.Add(pending);
            }
            // Sorting by faction, then by client id, gives a stable publish order.
            _joinPublicationDrain.Sort(static (left, right) =>
                left.FactionId == right.FactionId
                    ? left.ClientId.CompareTo(right.ClientId)
                    : left.FactionId.CompareTo(right.FactionId));
            bool anyPublished = false;
            foreach (PendingJoinPublication pending in _joinPublicationDrain)
            {
                // Clients that have not signalled ready stay pending for a later frame.
                if (!_replicationReadyClients.Contains(pending.ClientId))
                {
                    continue; // not yet signalled ready
                }
                if (!TryGetServerFaction(pending.ClientId, out int assignedFaction) ||
                    assignedFaction != pending.FactionId)
                {
                    // Disconnected or reassigned before its baseline could be sent.
                    _pendingJoinPublications.Remove(pending.ClientId);
                    continue;
                }

                // The entry is removed only after its baseline has been sent.
                PublishReplicationBaseline(pending.ClientId, pending.FactionId);
                _pendingJoinPublications.Remove(pending.ClientId);
                anyPublished = true;
                if (_telemetryMatchStarted)
                {
                    bool isReconnect = pending.AssignmentKind == JoinAssignmentKind.Reconnect;
                    string reason = AssignmentReason(pending.AssignmentKind);
                    RecordParticipant(isReconnect
                            ? "participant_reconnected"
                            : "participant_joined",
                        pending.ClientId, pending.FactionId,
                        isReconnect ? "reconnect_token" : reason);
                    RecordParticipant("faction_assigned", pending.ClientId,
                        pending.FactionId, reason);
                }
            }
            // One motion broadcast follows new baselines, so newly registered peers get motion
            // without waiting for the motion cadence.
            if (anyPublished)
            {
                BroadcastReplicationMotion();
            }
        }
    }
}
