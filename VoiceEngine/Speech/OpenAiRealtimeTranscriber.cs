/*
 * Streams microphone audio to a Realtime transcription WebSocket and returns one final transcript
 * per push-to-talk turn. StartRecording opens a looping 24 kHz mic clip and starts PumpMicAsync,
 * which connects or reuses the socket, sends the session configuration, then keeps converting new
 * samples to 16-bit mono PCM and sending them as base64 append events in 100 ms chunks.
 * StopAndTranscribe stops the pump, flushes the remainder, sends a commit and waits for the
 * completed event that ReceiveLoopAsync routes into _finalTranscript. Failures go through
 * FailSession, which resolves pending waiters and drops the socket so the next turn reconnects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoiceEngine.DevLoop;
using Debug = UnityEngine.Debug;

namespace VoiceEngine.Speech {
    /// <summary>Events-protocol client for the Realtime transcription model.</summary>
    public sealed class OpenAiRealtimeTranscriber : ISpeechTranscriber {
        const string Endpoint = "wss://api.openai.com/v1/realtime?intent=transcription";
        const string Model = "gpt-realtime-whisper";
        /// <summary>
        /// The mic clip must open at this rate, because SessionUpdate declares the same rate to the
        /// server and no resampling happens here.
        /// </summary>
        const int SampleRate = 24000;
        const int RingSeconds = 20;
        const int ChunkFrames = SampleRate / 10; // 100 ms
        /// <summary>
        /// 2400 frames of 2-byte samples give 4800 bytes per append event; a turn that sends fewer
        /// than this is discarded rather than committed.
        /// </summary>
        const int ChunkBytes = ChunkFrames * sizeof(short);
        const int ConnectTimeoutMs = 10000;
        const int FinalTimeoutMs = 15000;

        readonly SttOptions _options;
        readonly string _apiKey;
        /// <summary>
        /// Serializes connection attempts so the constructor's pre-warm and a turn's PumpMicAsync
        /// never open two sockets at once.
        /// </summary>
        readonly SemaphoreSlim _connectGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keeps at most one SendAsync in flight on the socket, since a ClientWebSocket accepts
        /// only one outstanding send at a time.
        /// </summary>
        readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Converted PCM bytes waiting to be sent; ReadMicToAsync drains it in whole chunks and
        /// flushes the partial tail only at stop.
        /// </summary>
        readonly List<byte> _pendingPcm = new List<byte>(ChunkBytes * 2);
        readonly MicLevelMeter _level = new MicLevelMeter(6f, 24f, 4f);

        ClientWebSocket _socket;
        CancellationTokenSource _socketCancellation;
        TaskCompletionSource<bool> _sessionReady;
        bool _sessionConfigured, _failureWarned;
        string _device;
        AudioClip _clip;
        /// <summary>
        /// _readPosition is the next frame to read from the ring clip; _sentPcmBytes counts bytes
        /// sent this turn and drives both the too-short check and LastCaptureSeconds.
        /// </summary>
        int _readPosition, _sentPcmBytes;
        bool _recording, _finalizing, _cancelled, _turnFailed;
        CancellationTokenSource _turnCancellation;
        Task _pumpTask;
        TaskCompletionSource<string> _finalTranscript;
        /// <summary>
        /// Item id from the server's committed event, used to match the completed transcript to
        /// this turn's commit.
        /// </summary>
        string _committedItemId;

        public OpenAiRealtimeTranscriber(SttOptions options) {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.Validate();
            _apiKey = _options.ApiKeyOverride ?? EnvApiKey.Resolve("OPENAI_API_KEY");
            if (string.IsNullOrEmpty(_apiKey)) {
                Debug.LogError(DevLoopTags.Message(_options.LogTag, "OPENAI_API_KEY is not set."));
                return;
            }
            // Connects in the background at construction so the first turn can skip the handshake;
            // a failure here is only logged and the pump retries.
            _ = EnsureConnectedAsync();
        }

        public bool IsRecording => _recording;
        public bool HasMic => Microphone.devices != null && Microphone.devices.Length > 0;
        public double LastTranscriptionMs { get; private set; }
        public float LastCaptureSeconds { get; private set; }
        public bool LastCaptureTruncated => false;

        public float CurrentLevel {
            get {
                // Reports silence outside a turn so a stale meter value isn't shown after
                // recording ends.
                if (!_recording) {
                    return 0f;
                }
                return _level.Level;
            }
        }

        public bool StartRecording(out string error) {
            error = null;
            // A second call during a turn succeeds without restarting capture.
            if (_recording) {
                return true;
            }
            if (_finalizing) {
                error = "previous transcription is still finalizing";
                return false;
            }
            if (string.IsNullOrEmpty(_apiKey)) {
                error = "OPENAI_API_KEY not set";
                return false;
            }
            if (!HasMic) {
                error = "no microphone detected";
                return false;
            }
            // A null device name selects the default microphone.
            _device = null;
            _clip = Microphone.Start(_device, true, RingSeconds, SampleRate);
            if (_clip == null) {
                error = "Microphone.Start failed";
                return false;
            }
            // The session is configured for 24000 Hz, so any other rate is rejected and the mic
            // released instead of sending mislabeled audio.
            if (_clip.frequency != SampleRate) {
                Microphone.End(_device);
                error = $"microphone returned {_clip.frequency} Hz; Realtime requires {SampleRate} Hz";
                _clip = null;
                return false;
            }
            // Resets all per-turn state, including the once-per-turn failure warning, before the
            // pump starts reading.
            _readPosition = 0;
            _sentPcmBytes = 0;
            _level.Reset();
            _pendingPcm.Clear();
            _cancelled = false;
            _turnFailed = false;
            _failureWarned = false;
            _committedItemId = null;
            _turnCancellation?.Dispose();
            _turnCancellation = new CancellationTokenSource();
            _recording = true;
            _pumpTask = PumpMicAsync(_turnCancellation.Token);
            return true;
        }

        public async Task<string> StopAndTranscribe() {
            LastTranscriptionMs = 0;
            LastCaptureSeconds = 0;
            if (!_recording) {
                return null;
            }
            var timer = Stopwatch.StartNew();
            _finalizing = true;
            // The position is taken before Microphone.End so the samples recorded since the pump's
            // last read can still be flushed.
            var finalPosition = Microphone.GetPosition(_device);
            Microphone.End(_device);
            // Clearing _recording and cancelling the turn token end the pump loop; the pump is
            // awaited so its reads never overlap the final flush below.
            _recording = false;
            _turnCancellation?.Cancel();
            try {
                if (_pumpTask != null) {
                    await _pumpTask;
                }
                _pumpTask = null;
                // Nothing is committed when the turn was cancelled, failed, or the socket is no
                // longer a configured open session.
                if (_cancelled || _turnFailed || !_sessionConfigured || _socket?.State != WebSocketState.Open) {
                    return null;
                }
                if (finalPosition >= 0) {
                    await ReadMicToAsync(finalPosition, flush: true);
                }
                _clip = null;
                // Example: 3000 bytes sent is under the 4800-byte chunk, so the server buffer is
                // cleared and null returned instead of transcribing under 100 ms of audio.
                if (_turnFailed || _sentPcmBytes < ChunkBytes) {
                    if (_sentPcmBytes > 0) {
                        await TryClearBufferAsync();
                    }
                    return null;
                }
                // Cleared before the commit so a stale id can't filter out this turn's completed
                // event; HandleServerEvent fills it when the server confirms the commit.
                _committedItemId = null;
                _finalTranscript = NewCompletion<string>();
                await SendEventAsync(new JObject { ["type"] = "input_audio_buffer.commit" });
                // Null here means the 15 s timeout expired or FailSession/Cancel resolved the
                // completion with null.
                var transcript = await WithTimeout(_finalTranscript.Task, FinalTimeoutMs);
                if (transcript == null) {
                    if (!_cancelled) {
                        FailSession(_socket, "timed out waiting for the final transcript");
                    }
                    return null;
                }
                return transcript.Trim();
            }
            catch (OperationCanceledException) {
                return null;
            }
            catch (Exception e) {
                if (!_cancelled) {
                    FailSession(_socket, e.Message);
                }
                return null;
            }
            finally {
                timer.Stop();
                LastTranscriptionMs = timer.Elapsed.TotalMilliseconds;
                // Bytes sent divided by 48000 bytes per second; for example 96000 sent bytes
                // report 2 seconds.
                LastCaptureSeconds = _sentPcmBytes / (float)(SampleRate * sizeof(short));
                _clip = null;
                _pendingPcm.Clear();
                _finalTranscript = null;
                _finalizing = false;
            }
        }

        public void Cancel() {
            if (_recording) {
                Microphone.End(_device);
            }
            _recording = false;
            // Marks the turn cancelled so the failure paths that follow stay silent, then drops
            // the socket; the next turn's PumpMicAsync reconnects.
            _cancelled = true;
            _turnCancellation?.Cancel();
            _clip = null;
            _pendingPcm.Clear();
            // Releases a StopAndTranscribe that is waiting for the final transcript, making it
            // return null.
            _finalTranscript?.TrySetResult(null);
            Disconnect(_socket);
        }

        /// <summary>
        /// Runs once per turn: ensures a configured session, re-sends session.update with the
        /// dynamic bias context, then polls the mic until recording stops or the turn token is
        /// cancelled.
        /// </summary>
        async Task PumpMicAsync(CancellationToken cancellation) {
            try {
                if (!await EnsureConnectedAsync()) {
                    // Flags the turn so StopAndTranscribe returns null instead of committing to an
                    // unconfigured session.
                    _turnFailed = true;
                    return;
                }
                var prompt = SttOptions.ComposeBiasPrompt(_options.StaticBiasPrompt(), _options.DynamicBiasContext);
                // Sends don't take the turn token: a release while the session is still starting
                // or mid-send would abort the socket, and StopAndTranscribe needs it open.
                await SendEventAsync(SessionUpdate(prompt));
                while (_recording && !cancellation.IsCancellationRequested) {
                    var position = Microphone.GetPosition(_device);
                    if (position >= 0) {
                        await ReadMicToAsync(position, flush: false);
                    }
                    await Task.Delay(RingSeconds, cancellation);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) {
                // Errors that follow a stop or cancel are expected and not reported as session
                // failures.
                if (!cancellation.IsCancellationRequested) {
                    FailSession(_socket, e.Message);
                }
            }
        }

        /// <summary>
        /// Reads every frame between _readPosition and position from the ring clip, converts and
        /// queues it, then sends whole chunks, and with flush also the final partial chunk.
        /// </summary>
        async Task ReadMicToAsync(int position, bool flush, CancellationToken cancellation = default) {
            if (_clip == null) {
                return;
            }
            // Handles wrap-around: with 480000 frames, _readPosition 479000 and position 1000,
            // available is 2000, read as 1000 frames to the end and 1000 from the start.
            var available = position >= _readPosition ? position - _readPosition : _clip.samples - _readPosition + position;
            while (available > 0) {
                // Limits each read to the end of the clip so GetData never runs past the ring
                // boundary.
                var count = Math.Min(available, _clip.samples - _readPosition);
                var samples = new float[count * _clip.channels];
                if (!_clip.GetData(samples, _readPosition)) {
                    throw new InvalidOperationException("AudioClip.GetData failed");
                }
                _level.Push(MicLevelMeter.Rms(samples, 0, samples.Length), 0.02f);
                AppendPcm16Mono(samples, _clip.channels);
                _readPosition = (_readPosition + count) % _clip.samples;
                available -= count;
            }
            while (_pendingPcm.Count >= ChunkBytes || (flush && _pendingPcm.Count > 0)) {
                var count = Math.Min(ChunkBytes, _pendingPcm.Count);
                var buffer = _pendingPcm.GetRange(0, count).ToArray();
                _pendingPcm.RemoveRange(0, count);
                await SendEventAsync(new JObject {
                    ["type"] = "input_audio_buffer.append",
                    ["audio"] = Convert.ToBase64String(buffer),
                }, cancellation: cancellation);
                // Counted only after the send completes, so a failed send doesn't inflate the
                // captured duration.
                _sentPcmBytes += count;
            }
        }

        /// <summary>
        /// Averages interleaved channels into one, clamps to [-1, 1], scales by 32767 and appends
        /// the result as little-endian 16-bit; stereo samples 0.5 and 1.0 average 0.75 and become
        /// 24575, bytes 0xFF then 0x5F.
        /// </summary>
        void AppendPcm16Mono(float[] samples, int channels) {
            for (var frame = 0; frame < samples.Length / channels; frame++) {
                float sum = 0f;
                var offset = frame * channels;
                for (var channel = 0; channel < channels; channel++) {
                    sum += samples[offset + channel];
                }
                var value = (short)(Mathf.Clamp(sum / channels, -1f, 1f) * short.MaxValue);
                _pendingPcm.Add((byte)(value & 0xff));
                _pendingPcm.Add((byte)((value >> 8) & 0xff));
            }
        }

        /// <summary>
        /// Fast path without the gate, then the same check again under the gate so a caller that
        /// waited behind another connect reuses its session.
        /// </summary>
        async Task<bool> EnsureConnectedAsync() {
            if (_sessionConfigured && _socket?.State == WebSocketState.Open) {
                return true;
            }
            await _connectGate.WaitAsync();
            try {
                if (_sessionConfigured && _socket?.State == WebSocketState.Open) {
                    return true;
                }
                // Drops any half-open or failed socket before building a new one with fresh
                // cancellation and readiness state.
                Disconnect(_socket);
                var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + _apiKey);
                _socket = socket;
                _socketCancellation = new CancellationTokenSource();
                _sessionReady = NewCompletion<bool>();
                _sessionConfigured = false;
                using (var timeout = new CancellationTokenSource(ConnectTimeoutMs)) {
                    // OPENAI_BASE_URL, when set, stands for https://api.openai.com/v1 (a local stand-in); its
                    // http/https scheme becomes ws/wss.
                    string baseUrl = EnvApiKey.Resolve("OPENAI_BASE_URL");
                    // Trims a trailing slash and replaces the first four characters (the http
                    // prefix) with ws, so https maps to wss and http to ws.
                    string endpoint = baseUrl == null ? Endpoint : "ws" + baseUrl.TrimEnd('/').Substring(4) + "/realtime?intent=transcription";
                    await socket.ConnectAsync(new Uri(endpoint), timeout.Token);
                }
                // The receive loop must run before waiting, because it is what sees
                // session.updated and completes _sessionReady.
                _ = ReceiveLoopAsync(socket, _socketCancellation.Token);
                // Configures with the static prompt only; the dynamic context is added by
                // PumpMicAsync at the start of each turn.
                await SendEventAsync(SessionUpdate(SttOptions.ComposeBiasPrompt(_options.StaticBiasPrompt(), null)), socket);
                if (!await WithTimeout(_sessionReady.Task, ConnectTimeoutMs)) {
                    if (!_cancelled) {
                        FailSession(socket, "timed out configuring the transcription session");
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e) {
                if (!_cancelled) {
                    FailSession(_socket, e.Message);
                }
                return false;
            }
            finally {
                _connectGate.Release();
            }
        }

        /// <summary>
        /// Declares 24 kHz PCM input and disables server turn detection, so audio is segmented only
        /// by the explicit commit StopAndTranscribe sends.
        /// </summary>
        JObject SessionUpdate(string biasPrompt) => new JObject {
            ["type"] = "session.update",
            ["session"] = new JObject {
                ["type"] = "transcription",
                ["audio"] = new JObject {
                    ["input"] = new JObject {
                        ["format"] = new JObject { ["type"] = "audio/pcm", ["rate"] = SampleRate },
                        ["transcription"] = new JObject {
                            ["model"] = Model,
                            ["language"] = _options.Language,
                            ["prompt"] = biasPrompt,
                            ["delay"] = "low",
                        },
                        ["turn_detection"] = JValue.CreateNull(),
                    },
                },
            },
        };

        /// <summary>
        /// Reads frames into one message until EndOfMessage, parses it as JSON and dispatches it; a
        /// close frame fails the session unless the socket was deliberately cancelled.
        /// </summary>
        async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellation) {
            var buffer = new byte[8192];
            try {
                while (!cancellation.IsCancellationRequested && socket.State == WebSocketState.Open) {
                    using (var message = new MemoryStream()) {
                        WebSocketReceiveResult result;
                        do {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation);
                            if (result.MessageType == WebSocketMessageType.Close) {
                                if (!cancellation.IsCancellationRequested) {
                                    FailSession(socket, "server closed the WebSocket");
                                }
                                return;
                            }
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        // Messages from a socket that has since been replaced are dropped and the
                        // stale loop exits.
                        if (socket != _socket) {
                            return;
                        }
                        // Decodes only the written Length of the stream's internal buffer, which
                        // may be larger than the message.
                        var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        HandleServerEvent(socket, JObject.Parse(json));
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) {
                if (!cancellation.IsCancellationRequested) {
                    FailSession(socket, e.Message);
                }
            }
        }

        void HandleServerEvent(ClientWebSocket socket, JObject message) {
            switch ((string)message["type"]) {
                case "session.updated":
                    // Marks the session usable and releases the connect waiting in
                    // EnsureConnectedAsync.
                    _sessionConfigured = true;
                    _sessionReady?.TrySetResult(true);
                    break;
                case "input_audio_buffer.committed":
                    _committedItemId = (string)message["item_id"];
                    break;
                case "conversation.item.input_audio_transcription.delta": {
                    var delta = (string)message["delta"];
                    if (!string.IsNullOrEmpty(delta)) {
                        Debug.Log(PartialTranscriptLog(delta));
                    }
                    break;
                }
                case "conversation.item.input_audio_transcription.completed": {
                    var itemId = (string)message["item_id"];
                    // When a commit id is known, completions for other items are ignored; before
                    // the committed event arrives any completion is accepted.
                    if (_committedItemId != null && itemId != _committedItemId) {
                        break;
                    }
                    _finalTranscript?.TrySetResult((string)message["transcript"]);
                    break;
                }
                case "conversation.item.input_audio_transcription.failed":
                case "error":
                    // Both event kinds read the nested error message when present and otherwise
                    // use a generic reason.
                    FailSession(socket, (string)message["error"]?["message"] ?? "Realtime transcription failed");
                    break;
            }
        }

        internal static string PartialTranscriptLog(string delta) => DevLoopTags.Message("[stt~]", delta);

        async Task SendEventAsync(JObject message, ClientWebSocket expectedSocket = null, CancellationToken cancellation = default) {
            var socket = expectedSocket ?? _socket;
            if (socket == null || socket.State != WebSocketState.Open) {
                throw new WebSocketException("Realtime WebSocket is not open");
            }
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            // Only the current socket's send is tied to its cancellation source, so Disconnect
            // cancels an in-flight send; sends to a superseded socket use only the caller's token.
            var sourceCancellation = socket == _socket && _socketCancellation != null
                ? _socketCancellation.Token
                : CancellationToken.None;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, sourceCancellation))
            using (linked.Token.Register(() => AbortSocket(socket))) {
                var sendAcquired = false;
                try {
                    await _sendGate.WaitAsync(linked.Token);
                    sendAcquired = true;
                    // Checked again after the gate, because the socket may have closed while this
                    // send waited behind another.
                    if (socket.State != WebSocketState.Open) {
                        throw new WebSocketException("Realtime WebSocket closed before send");
                    }
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, linked.Token);
                }
                catch (Exception) when (linked.IsCancellationRequested) {
                    if (!_cancelled) {
                        FailSession(socket, "Realtime send cancelled");
                    }
                    throw;
                }
                finally {
                    if (sendAcquired) {
                        _sendGate.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Best effort: discards audio already appended for a turn too short to commit; a failed
        /// clear fails the session instead of throwing.
        /// </summary>
        async Task TryClearBufferAsync() {
            try {
                if (_socket?.State == WebSocketState.Open) {
                    await SendEventAsync(new JObject { ["type"] = "input_audio_buffer.clear" });
                }
            }
            catch (Exception e) {
                FailSession(_socket, e.Message);
            }
        }

        void FailSession(ClientWebSocket socket, string reason) {
            // Failures reported for a replaced socket are ignored so they can't fail the current
            // session; a null socket still fails it.
            if (socket != null && socket != _socket) {
                return;
            }
            _turnFailed = true;
            // Warns once per turn; StartRecording resets this flag.
            if (!_failureWarned) {
                _failureWarned = true;
                Debug.LogWarning(DevLoopTags.Message(_options.LogTag, "Realtime session failed: " + reason));
            }
            // Resolves any pending connect or transcript wait with a failure value so no caller
            // waits for its timeout.
            _sessionReady?.TrySetResult(false);
            _finalTranscript?.TrySetResult(null);
            Disconnect(socket);
        }

        void Disconnect(ClientWebSocket socket) {
            if (socket == null) {
                return;
            }
            // Only the current socket clears the shared session state; cancelling its source stops
            // the receive loop and aborts any send linked to it.
            if (socket == _socket) {
                _socket = null;
                _sessionConfigured = false;
                _socketCancellation?.Cancel();
                _socketCancellation?.Dispose();
                _socketCancellation = null;
            }
            try {
                socket.Abort();
            }
            catch { }
            socket.Dispose();
        }

        static void AbortSocket(ClientWebSocket socket) {
            try {
                socket?.Abort();
            }
            catch { }
        }

        static TaskCompletionSource<T> NewCompletion<T>() =>
            new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// False both on timeout and when the task completes with false; the task itself keeps
        /// running after a timeout.
        /// </summary>
        static async Task<bool> WithTimeout(Task<bool> task, int timeoutMs) {
            var completed = await Task.WhenAny(task, Task.Delay(timeoutMs)) == task;
            return completed && await task;
        }

        /// <summary>
        /// Returns null on timeout, the same value FailSession and Cancel use to signal no
        /// transcript.
        /// </summary>
        static async Task<string> WithTimeout(Task<string> task, int timeoutMs) =>
            await Task.WhenAny(task, Task.Delay(timeoutMs)) == task ? await task : null;
    }
}
