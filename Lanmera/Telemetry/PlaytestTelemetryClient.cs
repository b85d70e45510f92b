/*
 * Records playtest telemetry events as JSON envelopes, stores them locally and uploads them in
 * batches to an HTTP ingest endpoint. The recording methods wrap a payload in an envelope, redact
 * the serialized line and post it to a write pump. Tick runs once per frame: it samples frame
 * timing, decides when the journal is flushed into pending batches, and starts upload passes
 * through an upload gate. Each upload pass sends at most one batch successfully, quarantines
 * rejected or invalid batches, and schedules the next attempt through the upload policy. A
 * threaded log hook records Unity log messages as game_log events. Dispose writes session_ended,
 * drains the pump and flushes synchronously; PrepareForExitAsync then adds one time-bounded upload
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdaNo;
using UnityEngine;
using UnityEngine.Networking;
using VoiceEngine;
using Debug = UnityEngine.Debug;

namespace Lanmera.Telemetry
{
    public sealed class PlaytestTelemetryClient : IDisposable
    {
        /// <summary>
        /// Fixed-capacity ring buffer of frame times in milliseconds, used for percentile queries.
        /// With 4096 slots, a 15 s window at 60 fps (900 frames) fits completely; at 300 fps (4500
        /// frames) only the latest 4096 are kept.
        /// </summary>
        private sealed class FrameMetricWindow
        {
            private readonly double[] _values;
            private readonly double[] _scratch;
            private int _next;
            private int _count;
            public FrameMetricWindow(int capacity) { _values = new double[capacity]; _scratch = new double[capacity]; }
            /// <summary>
            /// Overwrites the oldest slot once the buffer is full. Because _next starts at 0, and
            /// Clear resets it to 0, the first _count slots always hold valid samples until the
            /// buffer wraps, and after that all slots do.
            /// </summary>
            public void Add(double value) { _values[_next] = value; _next = (_next + 1) % _values.Length; if (_count < _values.Length) _count++; }
            /// <summary>
            /// Nearest-rank percentile taken over a sorted copy, so the ring order is left as it
            /// is. Example: with 20 samples and percentile 0.95, ceil(19) - 1 = 18, which selects
            /// the 19th smallest value. An empty window returns 0.
            /// </summary>
            public double Percentile(double percentile)
            {
                if (_count == 0) return 0;
                Array.Copy(_values, _scratch, _count);
                Array.Sort(_scratch, 0, _count);
                // Both clamps keep the index within range, so a percentile of 0 gives index 0 (the
                // smallest value) and a percentile above 1 acts like 1.
                int index = Math.Clamp((int)Math.Ceiling(Math.Clamp(percentile, 0, 1) * _count) - 1, 0, _count - 1);
                return _scratch[index];
            }
            /// <summary>
            /// With percentile 1 the index is _count - 1, which is the largest sample in the
            /// window.
            /// </summary>
            public double Max => Percentile(1);
            /// <summary>
            /// Only the counters are reset. Stale values stay in the array but can no longer be
            /// read, because Percentile only copies _count entries.
            /// </summary>
            public void Clear() { _next = 0; _count = 0; }
        }

        public const int SchemaVersion = 2;
        private const int BatchEventLimit = 64;
        private const double BatchSeconds = 15;
        private const int LocalRetentionDays = 90;
        private const double UploadAbortSeconds = 45;
        private const double UploadHardDeadlineSeconds = 60;
        private const double StaleUploadTaskSeconds = 180;
        private const int RejectedBatchesPerUploadPass = 8;
        private const int ClientFrameSampleSeconds = 15;
        public const int GracefulExitUploadTimeoutMilliseconds = 2000;
        private const double LongFrameSeconds = 0.05;
        private readonly LanmeraTelemetryConfig _config;
        private readonly TelemetryRedactor _redactor;
        private readonly string _root;
        private readonly string _sessionsRoot;
        private readonly string _sessionFile;
        private readonly TelemetryOutbox _outbox;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _gate = new object();
        private readonly TelemetryUploadGate _uploadGate = new TelemetryUploadGate();
        private readonly TelemetryMaintenanceThrottle _maintenanceThrottle =
            new TelemetryMaintenanceThrottle();
        private readonly AmbientTelemetryContext _ambientContext =
            new AmbientTelemetryContext();
        private readonly bool _isDedicatedServer;
        /// <summary>
        /// In-memory record of batch ids the server has accepted. A later pass uses it to
        /// acknowledge the batch locally without sending it again. It is lost when the instance
        /// ends.
        /// </summary>
        private readonly HashSet<string> _acknowledgedBatchIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _ackGate = new object();
        private readonly FrameMetricWindow _clientFrameMs = new FrameMetricWindow(4096);
        private readonly string _platform = Application.platform.ToString();
        private readonly TelemetryWritePump _writePump;
        private readonly LogEventBudget _logBudget = new LogEventBudget(20);
        private readonly object _logBudgetGate = new object();
        /// <summary>
        /// 0/1 flag changed only through Interlocked, so at most one background flush runs at a
        /// time.
        /// </summary>
        private int _flushInFlight;
        private long _clientEventSequence;
        private int _clientFrameCount;
        private int _clientLongFrameCount;
        private double _clientFrameWindowSeconds;
        private double _lastFlushSeconds;
        /// <summary>
        /// Starts at 0, so the first throttled Tick with uploading configured starts a pass right
        /// away.
        /// </summary>
        private double _nextUploadSeconds;
        private bool _disposed;
        private bool _finalizing;
        private double _uploadPassMsMax;

        public string InstallId { get; }
        /// <summary>
        /// New for each client instance, written as 32 hex digits with no hyphens. It also names
        /// the local session file.
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString("N");
        public string PlayerName { get; }
        public string StorageDirectory => _root;
        public string UploadStatus { get; private set; }

        public PlaytestTelemetryClient(LanmeraTelemetryConfig config, string playerName,
            bool isDedicatedServer = false)
        {
            // A null config is replaced by a default one, so later reads of _config never need a
            // null check.
            _config = config ?? new LanmeraTelemetryConfig();
            _isDedicatedServer = isDedicatedServer;
            PlayerName = TelemetryConsent.NormalizeName(playerName);
            // Normalization can reduce a name to nothing; in that case construction fails before
            // any file is touched.
            if (PlayerName.Length == 0) throw new ArgumentException("Player name is required.", nameof(playerName));
            InstallId = TelemetryConsent.InstallId;
            // The redactor is given the ingest token, and every serialized envelope passes through
            // Redact before it is queued.
            _redactor = new TelemetryRedactor(new[] { _config.IngestToken });
            _root = Path.GetFullPath(Path.Combine(
                Application.persistentDataPath, "Telemetry"));
            _sessionsRoot = Path.Combine(_root, "sessions");
            // CreateDirectory also creates the parent Telemetry folder, and it does nothing if the
            // folders already exist.
            Directory.CreateDirectory(_sessionsRoot);
            _outbox = new TelemetryOutbox(_root);
            _sessionFile = Path.Combine(_sessionsRoot, SessionId + ".jsonl");
            // Runs before this session writes anything, so only session files older than the
            // retention period are removed.
            CleanupExpiredFiles();
            try
            {
                // Tombstone lines are built from the existing journal and the current UTC time,
                // then enqueued for their own sessions. Any failure is ignored so construction can
                // go on.
                foreach (var tombstone in TelemetryTombstones.Synthesize(
                    _outbox.ReadJournalLines(), DateTime.UtcNow))
                    _outbox.Enqueue(tombstone.SessionId, tombstone.EventId, tombstone.Line);
            }
            catch { }
            try
            {
                // Pending journal data is moved into batches before the write pump exists, so this
                // session's events are not mixed into that flush. Errors are swallowed.
                _outbox.FlushAll(BatchEventLimit);
            }
            catch
            {
            }
            // Must be created before the first Record call below, because RecordEnvelope posts
            // straight to the pump.
            _writePump = new TelemetryWritePump(_outbox);
            // Device and display details are captured once, in the first event of every session.
            Record("session_started", new JObject
            {
                ["device_model"] = SystemInfo.deviceModel,
                ["device_type"] = SystemInfo.deviceType.ToString(),
                ["operating_system"] = SystemInfo.operatingSystem,
                ["processor"] = SystemInfo.processorType,
                ["processor_count"] = SystemInfo.processorCount,
                ["memory_mb"] = SystemInfo.systemMemorySize,
                ["graphics_device"] = SystemInfo.graphicsDeviceName,
                ["graphics_memory_mb"] = SystemInfo.graphicsMemorySize,
                ["graphics_api"] = SystemInfo.graphicsDeviceType.ToString(),
                ["screen_width"] = Screen.width,
                ["screen_height"] = Screen.height,
                ["unity_version"] = Application.unityVersion,
                ["language"] = Application.systemLanguage.ToString(),
                ["audio_collected"] = false
            });
            // Hooked after session_started is recorded, so log capture starts only once the client
            // is fully built. Dispose unhooks it.
            Application.logMessageReceivedThreaded += OnLogMessage;
            UploadStatus = _config.CanUpload ? "queued" : "saved locally (upload not configured)";
        }

        /// <summary>
        /// Turns an AI trace into an ai_operation event. Request and response bodies are stored as
        /// parsed JSON when they parse, and as raw strings otherwise.
        /// </summary>
        public void RecordAi(AiTraceRecord record)
        {
            if (record == null || _disposed) return;
            JToken response = ParseJsonOrString(record.ResponseJson);
            string status = TelemetryAiEnrichment.Status(record.Success, record.Error);

            // provider_ms is only computed for speech synthesis and is null for every other kind.
            // playback_ms is derived from the total duration and that same provider value, and
            // cancelled is true only when the status string is "cancelled".
            Record("ai_operation", new JObject
            {
                ["operation_id"] = record.OperationId,
                ["kind"] = record.Kind.ToString(),
                ["provider"] = record.Provider,
                ["model"] = record.Model,
                ["provider_started_at_utc"] = record.StartedAtUtc.ToString(
                    "o", CultureInfo.InvariantCulture),
                ["duration_ms"] = record.DurationMs,
                ["provider_ms"] = record.Kind == AiOperationKind.SpeechSynthesis
                    ? TelemetryAiEnrichment.ProviderMs(response) : null,
                ["playback_ms"] = TelemetryAiEnrichment.PlaybackMs(
                    record.DurationMs, record.Kind == AiOperationKind.SpeechSynthesis
                        ? TelemetryAiEnrichment.ProviderMs(response) : null),
                ["success"] = record.Success,
                ["status"] = status,
                ["cancelled"] = status == "cancelled",
                ["status_code"] = record.StatusCode,
                ["request"] = ParseJsonOrString(record.RequestJson),
                ["response"] = response,
                ["error"] = record.Error,
                ["input_tokens"] = record.InputTokens,
                ["output_tokens"] = record.OutputTokens,
                ["is_default_model"] = TelemetryAiEnrichment.IsDefaultModel(
                    AiModelConfigState.AppliedStack, record.Kind),
                ["contains_audio"] = false
            });
        }

        public void SetMatchContext(TelemetryEventContext context)
        {
            _ambientContext.Set(context);
        }

        public void ClearMatchContext()
        {
            _ambientContext.Clear();
        }

        /// <summary>
        /// Client-sourced event with no explicit context. The ambient match context, if one is set,
        /// is still applied during resolution.
        /// </summary>
        public void Record(string eventType, JObject payload)
        {
            RecordEnvelope(eventType, payload, null, null, null, "client");
        }

        public void RecordClient(string eventType, JObject payload,
            TelemetryEventContext context)
        {
            RecordEnvelope(eventType, payload, context, null, null, "client");
        }

        public void RecordServer(string eventType, JObject payload,
            TelemetryEventContext context, long serverEventSequence, long? serverTick)
        {
            // Server events need a positive sequence number; zero or a negative value throws
            // before anything is recorded.
            if (serverEventSequence <= 0)
                throw new ArgumentOutOfRangeException(nameof(serverEventSequence));
            RecordEnvelope(eventType, payload, context, serverEventSequence,
                serverTick, "server");
        }

        /// <summary>
        /// Shared path for all recording. Events are dropped silently once disposed or when the
        /// type is blank. During Dispose, _finalizing is already set but _disposed is not, so
        /// session_ended still gets through here.
        /// </summary>
        private void RecordEnvelope(string eventType, JObject payload,
            TelemetryEventContext context, long? serverEventSequence, long? serverTick,
            string source)
        {
            if (_disposed || string.IsNullOrWhiteSpace(eventType)) return;
            // An explicit context is resolved against the ambient one set by SetMatchContext. A
            // null result leaves all context fields null in the envelope.
            context = _ambientContext.Resolve(context);
            string eventId = Guid.NewGuid().ToString("N");
            string occurredAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            // occurred_at is wall-clock UTC, while monotonic_ms and client_event_seq give an order
            // that does not depend on the clock. The sequence counts up from 1 across all threads
            // in this instance. If the context has no protocol version, the config's value is
            // used.
            var envelope = new JObject
            {
                ["schema_version"] = SchemaVersion,
                ["event_id"] = eventId,
                ["event_type"] = eventType,
                ["occurred_at"] = occurredAt,
                ["monotonic_ms"] = _clock.Elapsed.TotalMilliseconds,
                ["client_event_seq"] = Interlocked.Increment(ref _clientEventSequence),
                ["session_id"] = SessionId,
                ["install_id"] = InstallId,
                ["match_id"] = context?.MatchId,
                ["participant_id"] = context?.ParticipantId,
                ["faction_id"] = context?.FactionId,
                ["connection_id"] = context?.ConnectionId,
                ["server_event_seq"] = serverEventSequence,
                ["server_tick"] = serverTick,
                ["source"] = source,
                ["protocol_version"] = context?.ProtocolVersion ?? _config.ProtocolVersion,
                ["player_name"] = PlayerName,
                ["build_version"] = _config.BuildVersion,
                ["build_commit"] = _config.BuildCommit,
                ["platform"] = _platform,
                ["payload"] = payload ?? new JObject()
            };

            // Serialized compactly as one line and redacted as a whole string, so every field is
            // covered, including nested payload values.
            string serialized = _redactor.Redact(envelope.ToString(Formatting.None));

            var item = new TelemetryWritePump.WriteItem(
                SessionId, eventId, serialized, _sessionFile);
            // The return value of TryPost is not checked. The pump's DroppedCount is what
            // session_ended later reports.
            _writePump.TryPost(in item);
        }

        /// <summary>
        /// Per-frame driver. Frame sampling runs on every call, but flushing and uploading only run
        /// when the maintenance throttle allows. Example: 10 journal events with the last flush at
        /// 100 s and now at 116 s gives a flush, because 16 ≥ 15. Reaching 64 events triggers a
        /// flush regardless of time.
        /// </summary>
        public void Tick()
        {
            if (_disposed) return;
            ObserveClientFrame();
            double now = _clock.Elapsed.TotalSeconds;
            if (!_maintenanceThrottle.ShouldRun(now)) return;
            bool flush;
            lock (_gate)
            {
                int journalCount = _outbox.JournalCount;
                flush = journalCount >= BatchEventLimit ||
                    journalCount > 0 && now - _lastFlushSeconds >= BatchSeconds;
            }
            if (flush) FlushToPending();
            if (_config.CanUpload && now >= _nextUploadSeconds)
            {
                // Joins a running upload pass instead of starting a second one. A pass older than
                // 180 s is replaced, and that replacement is reported.
                _uploadGate.RunOrJoin(UploadNextAsync, now,
                    StaleUploadTaskSeconds, out bool replacedWedgedTask);
                if (replacedWedgedTask)
                    Debug.LogWarning("[telemetry] upload task wedged >180s; " +
                        "started a fresh one");
            }
        }

        /// <summary>
        /// Non-blocking flush of the journal into pending batches on the thread pool. A second call
        /// while one is in flight returns at once.
        /// </summary>
        public void FlushToPending()
        {
            if (_outbox.JournalCount == 0) return;
            if (Interlocked.CompareExchange(ref _flushInFlight, 1, 0) != 0) return;
            // The flush time is stamped before the task starts, so Ticks during the next 15 s do
            // not schedule another time-based flush while this one runs.
            lock (_gate) _lastFlushSeconds = _clock.Elapsed.TotalSeconds;
            Task.Run(() =>
            {
                try { _outbox.FlushAll(BatchEventLimit); UploadStatus = "queued"; }
                catch { }
                finally { Interlocked.Exchange(ref _flushInFlight, 0); }
            });
        }

        /// <summary>
        /// Synchronous flush used during Dispose. It holds _gate for the whole flush, so Tick's
        /// flush check waits until it finishes.
        /// </summary>
        private void FlushToPendingBlocking()
        {
            lock (_gate)
            {
                if (_outbox.JournalCount == 0) return;
                _lastFlushSeconds = _clock.Elapsed.TotalSeconds;
                try { _outbox.FlushAll(BatchEventLimit); UploadStatus = "queued"; }
                catch { }
            }
        }

        public void Dispose()
        {
            // _finalizing blocks a second Dispose call while this one runs; it is cleared nowhere.
            if (_disposed || _finalizing) return;
            _finalizing = true;
            ClientTelemetryRegistry.NotifyFinalFlush(this);
            // Unhooked before the final events, so log messages raised during shutdown are not
            // recorded.
            Application.logMessageReceivedThreaded -= OnLogMessage;
            long droppedLogs;
            lock (_logBudgetGate) droppedLogs = _logBudget.DroppedCount;
            // Recorded before the pump is drained, so session_ended is included in the final
            // write.
            Record("session_ended", new JObject
            {
                ["duration_ms"] = _clock.Elapsed.TotalMilliseconds,
                ["telemetry_dropped_events"] = _writePump.DroppedCount,
                ["game_log_dropped_count"] = droppedLogs
            });
            // Waits at most 500 ms for queued writes, then disposes the pump and moves whatever is
            // in the journal into pending batches.
            _writePump.DrainAndWait(TimeSpan.FromMilliseconds(500));
            _writePump.Dispose();
            FlushToPendingBlocking();
            // Set last; from this point Record, Tick and the log hook all return early.
            lock (_gate) _disposed = true;
        }

        /// <summary>
        /// Shuts recording down, then runs or joins one upload pass and waits at most 2000 ms. The
        /// pass is not cancelled on timeout; this method just stops waiting for it.
        /// </summary>
        public async Task PrepareForExitAsync()
        {
            Dispose();
            if (!_config.CanUpload) return;
            Task upload = _uploadGate.RunOrJoin(UploadNextAsync);
            _ = await Task.WhenAny(upload,
                Task.Delay(GracefulExitUploadTimeoutMilliseconds));
        }

        /// <summary>
        /// Read-and-reset of the longest blocking time seen in an upload pass since the last call.
        /// </summary>
        public double TakeUploadPassMsMax()
        {
            double value = _uploadPassMsMax;
            _uploadPassMsMax = 0;
            return value;
        }
        public int LastKnownPendingBatchCount { get; private set; }

        private double NextDelay(TelemetryUploadOutcome outcome, bool queueEmpty)
        {
            return TelemetryUploadPolicy.NextDelaySeconds(outcome, queueEmpty);
        }

        /// <summary>
        /// One upload pass. blockingStopwatch is stopped around every await, so it measures only
        /// the time the pass runs on the calling context, not time spent in background work or
        /// network waits. The pass ends after one successful upload, an empty queue, a retryable
        /// failure, or 8 rejected batches.
        /// </summary>
        private async Task UploadNextAsync()
        {
            Stopwatch blockingStopwatch = Stopwatch.StartNew();
            try
            {
            int rejectedThisPass = 0;
            while (true)
            {
            TelemetryPendingBatchLoad pending;
                blockingStopwatch.Stop();
                pending = await Task.Run(() => _outbox.LoadNextPending());
                blockingStopwatch.Start();
            LastKnownPendingBatchCount = _outbox.PendingCount;
            // No pending batch is left: the queue counts as drained and the next pass is scheduled
            // with the empty-queue success delay.
            if (pending == null)
            {
                UploadStatus = "uploaded";
                _nextUploadSeconds = _clock.Elapsed.TotalSeconds + NextDelay(
                    TelemetryUploadOutcome.Success, true);
                return;
            }
            // An unreadable batch is quarantined and counts toward the per-pass rejection cap. The
            // loop then tries the next batch.
            if (!pending.IsValid)
            {
                blockingStopwatch.Stop();
                _ = await Task.Run(() => _outbox.Quarantine(pending.PendingPath));
                blockingStopwatch.Start();
                UploadStatus = "invalid batch quarantined";
                if (++rejectedThisPass >= RejectedBatchesPerUploadPass)
                {
                    _nextUploadSeconds = _clock.Elapsed.TotalSeconds +
                        NextDelay(TelemetryUploadOutcome.QuarantineBatch, false);
                    return;
                }
                continue;
            }
            bool alreadyAcknowledged;
            lock (_ackGate) alreadyAcknowledged =
                _acknowledgedBatchIds.Contains(pending.Batch.BatchId);
            // The server already accepted this batch in an earlier pass, but the local
            // acknowledgment did not complete. It is acknowledged again without being resent.
            if (alreadyAcknowledged)
            {
                try
                {
                    var acknowledged = pending;
                    blockingStopwatch.Stop();
                    await Task.Run(() => _outbox.Acknowledge(acknowledged.Batch));
                    blockingStopwatch.Start();
                }
                catch
                {
                    UploadStatus = "offline; will retry";
                    _nextUploadSeconds = _clock.Elapsed.TotalSeconds +
                        NextDelay(TelemetryUploadOutcome.RetryLater, false);
                    return;
                }
                continue;
            }
            TelemetryPendingBatch batch = pending.Batch;
            byte[] data = batch.CompressedBytes;
            // POST to the endpoint's batches route. The body is the batch's bytes, sent as
            // gzip-encoded NDJSON, with headers for the token, schema, session, batch and install
            // ids.
            using (var request = new UnityWebRequest(_config.Endpoint + "/v1/batches", UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(data);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 30;
                request.SetRequestHeader("Content-Type", "application/x-ndjson");
                request.SetRequestHeader("Content-Encoding", "gzip");
                request.SetRequestHeader("X-Lanmera-Ingest-Token", _config.IngestToken);
                request.SetRequestHeader("X-Lanmera-Schema-Version",
                    batch.SchemaVersion.ToString(CultureInfo.InvariantCulture));
                request.SetRequestHeader("X-Lanmera-Session-Id", batch.SessionId);
                request.SetRequestHeader("X-Lanmera-Batch-Id", batch.BatchId);
                request.SetRequestHeader("X-Lanmera-Install-Id", batch.InstallId);
                double requestStartedSeconds = _clock.Elapsed.TotalSeconds;
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                bool aborted = false;
                // Polls the request by yielding instead of blocking. At 45 s the request is
                // aborted once and a warning is logged; at 60 s the loop gives up even if the
                // operation still has not finished.
                while (!operation.isDone)
                {
                    double elapsedSeconds = _clock.Elapsed.TotalSeconds -
                        requestStartedSeconds;
                    if (!aborted && elapsedSeconds >= UploadAbortSeconds)
                    {
                        aborted = true; request.Abort();
                        Debug.LogWarning($"[telemetry] upload timed out after " +
                            $"{elapsedSeconds:0}s; aborted");
                    }
                    if (elapsedSeconds >= UploadHardDeadlineSeconds) break;
                    blockingStopwatch.Stop();
                    await Task.Yield();
                    blockingStopwatch.Start();
                }

                // A ProtocolError still counts as completed, because the server did answer and its
                // status code is passed to Classify. Aborted or unfinished requests never count as
                // completed.
                bool completed = !aborted && operation.isDone &&
                    (request.result == UnityWebRequest.Result.Success ||
                     request.result == UnityWebRequest.Result.ProtocolError);
                var outcome = TelemetryUploadPolicy.Classify(completed,
                    request.responseCode);
                if (outcome == TelemetryUploadOutcome.Success)
                {
                    // The id is recorded before the local acknowledgment, so if Acknowledge throws
                    // (the error is swallowed), a later pass skips re-sending the batch.
                    lock (_ackGate) _acknowledgedBatchIds.Add(batch.BatchId);
                    blockingStopwatch.Stop();
                    try { await Task.Run(() => _outbox.Acknowledge(batch)); }
                    catch { }
                    blockingStopwatch.Start();
                    LastKnownPendingBatchCount = _outbox.PendingCount;
                    UploadStatus = "uploaded";
                    // Uses the success delay, and whether the queue counts as empty depends on the
                    // pending count read just after acknowledgment.
                    _nextUploadSeconds = _clock.Elapsed.TotalSeconds + NextDelay(
                        outcome, LastKnownPendingBatchCount == 0);
                    return;
                }

                // The server rejected the batch: it is quarantined, logged with its ids and HTTP
                // status, and the pass moves on unless the cap of 8 has been reached.
                if (outcome == TelemetryUploadOutcome.QuarantineBatch)
                {
                    blockingStopwatch.Stop();
                    _ = await Task.Run(() => _outbox.Quarantine(batch.PendingPath));
                    blockingStopwatch.Start();
                    UploadStatus = "batch rejected; quarantined";
                    Debug.LogWarning("[telemetry] session_id=" + batch.SessionId +
                        " " +
                        $"batch_id={batch.BatchId} HTTP status={request.responseCode}; " +
                        "batch rejected; quarantined");
                    if (++rejectedThisPass >= RejectedBatchesPerUploadPass)
                    {
                        _nextUploadSeconds = _clock.Elapsed.TotalSeconds + NextDelay(
                            outcome, false);
                        return;
                    }
                    continue;
                }
                else
                {
                    // Any other outcome is treated as retryable, and the batch stays pending.
                    UploadStatus = "offline; will retry";
                    _nextUploadSeconds = _clock.Elapsed.TotalSeconds + NextDelay(
                        TelemetryUploadOutcome.RetryLater, false);
                    return;
                }
            }
            }
            }
            catch
            {
                UploadStatus = "offline; will retry";
                _nextUploadSeconds = _clock.Elapsed.TotalSeconds + NextDelay(
                    TelemetryUploadOutcome.RetryLater, false);
            }
            finally
            {
                // Runs on every exit path, keeping the largest blocking time until
                // TakeUploadPassMsMax reads it.
                double blockingMs = blockingStopwatch.Elapsed.TotalMilliseconds;
                if (blockingMs > _uploadPassMsMax) _uploadPassMsMax = blockingMs;
            }
        }

        /// <summary>
        /// Called by Unity's threaded log hook, possibly off the main thread. Messages with the
        /// "[telemetry]" prefix are skipped, so the client's own warnings do not feed back into
        /// events.
        /// </summary>
        private void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            if (_disposed || condition?.StartsWith("[telemetry]", StringComparison.OrdinalIgnoreCase) == true)
                return;
            // Only plain Log messages go through the budget; warnings, errors, assertions and
            // exceptions are always recorded.
            if (type == LogType.Log)
            {
                bool accepted; lock (_logBudgetGate)
                    accepted = _logBudget.TryTakeLogToken(_clock.Elapsed.TotalSeconds);
                if (!accepted) return;
            }
            Record("game_log", new JObject
            {
                ["level"] = type.ToString(),
                ["message"] = condition,
                ["stack_trace"] = type == LogType.Exception || type == LogType.Error ? stackTrace : null
            });
            // On a dedicated server an exception also produces a compact server_fault: the message
            // is cut to 500 characters and the stack trace is reduced to a hash.
            if (_isDedicatedServer && type == LogType.Exception)
            {
                Record("server_fault", new JObject
                {
                    ["message"] = Bound(condition, 500),
                    ["stack_hash"] = StableHash(stackTrace)
                });
            }
        }

        /// <summary>
        /// Accumulates per-frame timing on clients and emits one client_frame_sample each time at
        /// least 15 s of unscaled time has built up. Example: 900 frames over 15.0 s, 45 of them
        /// longer than 50 ms, gives frame_hz 60 and long_frame_ratio 0.05.
        /// </summary>
        private void ObserveClientFrame()
        {
            if (_isDedicatedServer) return;
            double delta = Time.unscaledDeltaTime;
            // Non-finite or negative deltas are ignored completely, so they affect neither the
            // counts nor the window length.
            if (!double.IsFinite(delta) || delta < 0) return;
            _clientFrameWindowSeconds += delta;
            _clientFrameCount++;
            // A frame counts as long only when it is strictly longer than 50 ms.
            if (delta > LongFrameSeconds) _clientLongFrameCount++;
            _clientFrameMs.Add(delta * 1000);
            if (_clientFrameWindowSeconds < BatchSeconds) return;
            Record("client_frame_sample", new JObject
            {
                ["window_seconds"] = ClientFrameSampleSeconds,
                ["frame_count"] = _clientFrameCount,
                ["frame_hz"] = Round(_clientFrameCount / _clientFrameWindowSeconds),
                ["frame_ms_p95"] = Round(_clientFrameMs.Percentile(0.95)),
                ["frame_ms_max"] = Round(_clientFrameMs.Max),
                ["long_frame_ratio"] = _clientFrameCount == 0
                    ? 0 : Round(_clientLongFrameCount / (double)_clientFrameCount)
            });
            // All counters and the percentile window are reset together, so each sample covers
            // only its own window.
            _clientFrameWindowSeconds = 0;
            _clientFrameCount = 0;
            _clientLongFrameCount = 0;
            _clientFrameMs.Clear();
        }

        /// <summary>
        /// Null becomes an empty string. Longer values are cut to their first maximumLength UTF-16
        /// code units.
        /// </summary>
        private static string Bound(string value, int maximumLength)
        {
            value ??= string.Empty;
            return value.Length > maximumLength ? value.Substring(0, maximumLength) : value;
        }

        /// <summary>
        /// 64-bit FNV-1a over the UTF-16 code units, returned as 16 lowercase hex digits. Null and
        /// empty input give the same hash, and equal stack traces always hash the same across runs.
        /// </summary>
        private static string StableHash(string value)
        {
            ulong hash = 14695981039346656037;
            string input = value ?? string.Empty;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                hash ^= c;
                hash *= 1099511628211;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Three decimal places, with midpoints rounded away from zero. Example: 16.66666 becomes
        /// 16.667.
        /// </summary>
        private static double Round(double value)
        {
            return Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Deletes top-level .jsonl files in the sessions folder whose last write is more than 90
        /// days ago. The try wraps the whole loop, so the first error stops the sweep silently.
        /// </summary>
        private void CleanupExpiredFiles()
        {
            DateTime cutoff = DateTime.UtcNow.AddDays(-LocalRetentionDays);
            try
            {
                foreach (string file in Directory.EnumerateFiles(_sessionsRoot, "*.jsonl", SearchOption.TopDirectoryOnly))
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Null becomes a JSON null, valid JSON is kept as structure, and anything else is kept as
        /// a plain string value. Only JsonException is caught.
        /// </summary>
        private static JToken ParseJsonOrString(string value)
        {
            if (value == null) return JValue.CreateNull();
            try { return JToken.Parse(value); }
            catch (JsonException) { return value; }
        }
    }
}
