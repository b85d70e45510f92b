using System;
using System.Collections.Generic;
using IxdaNo;
using VoiceEngine.Scenario;

namespace Lanmera.Networking
{
    /// <summary>
    /// The plain-data event fields the spec removed from the engine because they
    /// are "transport DTO concerns." This is that DTO, as a <see cref="Serializable"/>
    /// class: <c>JsonUtility</c> serialises <c>public</c> fields and needs a
    /// parameterless constructor, and <c>IxdaNo</c> deliberately references neither
    /// <c>UnityEngine</c> nor <c>Unity.Netcode</c> (plan §0.5) — a <c>record</c> has
    /// neither a parameterless constructor-as-default nor anything <c>JsonUtility</c>
    /// will walk.
    /// </summary>
    [Serializable]
    public sealed class ScenarioCuePayload
    {
        public const string BeatEnteredKind = "beat-entered";
        public const string CueKind = "cue";

        public string Kind = string.Empty;

        public string Beat = string.Empty;

        public string SpeakerId = string.Empty;

        public string Moment = string.Empty;

        public string FallbackLine = string.Empty;

        public bool Urgent;

        /// <summary>Design §3.3.3.1's required <c>Source</c> — never empty for a <c>cue</c>.</summary>
        public string Provenance = string.Empty;
    }

    /// <summary>
    /// The bounded per-faction backlog described in §2.1.3: one bounded queue per
    /// faction, which refuses new events once full, cleared completely when
    /// that faction's runtime is discarded or a new epoch invalidates it globally.
    /// Capacity is deliberately generous relative to <see cref="ScenarioAuthority"/>'s
    /// own <c>MaxQueuedEvents</c> (which only ever holds one wall-clock second of
    /// production) and the server's idea-revelation rate, so in normal play this never
    /// drops anything; it only bites if a client genuinely falls behind.
    /// </summary>
    public sealed class ScenarioEventBacklog
    {
        public const int MaximumEventsPerFaction = 64;

        /// <summary>
        /// Four faction slots, ids 0 to 3, each queue created on first enqueue.
        /// </summary>
        private readonly Queue<AuthoritativeEventEnvelope>?[] _events = new Queue<AuthoritativeEventEnvelope>?[4];

        public int Count(int factionId)
            => IsValidFaction(factionId) && _events[factionId] is { } queue ? queue.Count : 0;

        public bool TryEnqueue(int factionId, AuthoritativeEventEnvelope envelope)
        {
            if (!IsValidFaction(factionId) || envelope is null)
            {
                return false;
            }

            var queue = _events[factionId] ??= new Queue<AuthoritativeEventEnvelope>();
            // When a queue is full, the new event is refused and the oldest events are kept.
            // ScenarioAuthority's own queue does the opposite and drops the oldest.
            if (queue.Count >= MaximumEventsPerFaction)
            {
                return false;
            }

            queue.Enqueue(envelope);
            return true;
        }

        /// <summary>
        /// Hands every queued envelope for <paramref name="factionId"/> to
        /// <paramref name="deliver"/> in order and empties the queue. No
        /// transactional handshake: this matches the existing one-RPC-per-event
        /// behaviour (§2.1.3), where a delivery failure loses that event rather than
        /// being retried.
        /// </summary>
        public void Drain(int factionId, Action<AuthoritativeEventEnvelope> deliver)
        {
            if (!IsValidFaction(factionId) || deliver is null)
            {
                return;
            }

            var queue = _events[factionId];
            // If deliver throws, the envelope already dequeued is lost and the rest stay queued.
            while (queue is not null && queue.Count > 0)
            {
                deliver(queue.Dequeue());
            }
        }

        public void Clear()
        {
            for (var factionId = 0; factionId < _events.Length; factionId++)
            {
                // Queue objects are kept and only emptied.
                _events[factionId]?.Clear();
            }
        }

        private static bool IsValidFaction(int factionId)
            => factionId >= 0 && factionId < 4;
    }

    /// <summary>
    /// Owns the server-side simulation-backed scenario runtime: constructs it from
    /// <see cref="FirstNightScript.Build"/>, ticks it once per wall-clock second
    /// (§2.1.2 — decoupled from snapshot/tick cadence, per §3.3.3.2), and surfaces
    /// each nudge (and the beat entered) as a plain-data <see cref="ScenarioCuePayload"/>
    /// the caller (<c>MultiplayerSession</c>) fans out. Pure C# apart from
    /// <see cref="ScenarioCuePayload"/> being <c>[Serializable]</c> — no
    /// <c>Unity…</c> reference.
    /// </summary>
    public sealed class ScenarioAuthority
    {
        public const float TickIntervalSeconds = 1.0f;
        private const int MaxQueuedEvents = 32;

        private readonly ScenarioRunner<IslandSnapshot, object> _runner;
        private readonly Action<string> _log;
        private readonly Queue<ScenarioCuePayload> _pending = new();
        /// <summary>
        /// The first tick comes only after a full interval has elapsed.
        /// </summary>
        private float _untilTick = TickIntervalSeconds;
        private bool _ticked;
        private string _lastBeat = string.Empty;

        public ScenarioAuthority(Action<string>? log = null)
        {
            // With no log supplied, a no-op is used so the runner always has a logger.
            _log = log ?? (_ => { });
            _runner = new ScenarioRunner<IslandSnapshot, object>(FirstNightScript.Build(), EmitNudge, _log);
        }

        /// <summary>
        /// Empty until the first tick, even though the runner already has a beat.
        /// </summary>
        public string CurrentBeatName => _ticked ? _runner.CurrentBeatName : string.Empty;

        public IReadOnlyDictionary<string, float> ActiveHoldRanges => _runner.ActiveHoldRanges;

        public void Advance(float deltaSeconds, IslandSnapshot snapshot)
        {
            // Example: three steps of 0.4 take 1.0 to 0.6, then 0.2, then -0.2, which ticks. Any
            // overshoot is discarded by the reset, so even a 5-second step ticks only once.
            _untilTick -= deltaSeconds;
            if (_untilTick > 0f)
            {
                return;
            }

            _untilTick = TickIntervalSeconds;
            _ticked = true;
            _runner.Tick(snapshot);
            // Catches beat changes during a tick that emitted no nudge.
            NoteBeat();
        }

        public bool TryDequeueEvent(out ScenarioCuePayload payload)
        {
            if (_pending.Count == 0)
            {
                payload = default!;
                return false;
            }

            payload = _pending.Dequeue();
            return true;
        }

        private void EmitNudge(ScenarioNudge<object> nudge)
        {
            // Checked before the cue is queued, so a beat-entered event always precedes the first
            // cue of that beat.
            NoteBeat();
            Enqueue(new ScenarioCuePayload
            {
                Kind = ScenarioCuePayload.CueKind,
                Beat = _runner.CurrentBeatName ?? string.Empty,
                SpeakerId = nudge.SpeakerId ?? string.Empty,
                Moment = nudge.Moment ?? string.Empty,
                FallbackLine = nudge.FallbackLine ?? string.Empty,
                Urgent = nudge.Urgent,
                Provenance = nudge.Provenance ?? string.Empty
            });
        }

        /// <summary>
        /// Detects a beat transition caused by anything — a trigger hit, a skip, or a
        /// condition advancing on its own during a <c>Tick</c> (which emits no nudge at
        /// all) — and enqueues a <c>beat-entered</c> event for it. §0.7/§2.2: advancing
        /// the narrative never plays voice, it only shows this text; only <c>cue</c>
        /// events (emitted via <see cref="EmitNudge"/>) ever reach TTS.
        /// </summary>
        private void NoteBeat()
        {
            var beat = _runner.CurrentBeatName ?? string.Empty;
            if (string.Equals(beat, _lastBeat, StringComparison.Ordinal))
            {
                return;
            }

            _lastBeat = beat;
            Enqueue(new ScenarioCuePayload
            {
                Kind = ScenarioCuePayload.BeatEnteredKind,
                Beat = beat
            });
        }

        private void Enqueue(ScenarioCuePayload payload)
        {
            // When full, the oldest events are dropped so the newest always fits; at most 32 are
            // pending.
            while (_pending.Count >= MaxQueuedEvents)
            {
                _pending.Dequeue();
            }

            _pending.Enqueue(payload);
        }
    }
}
