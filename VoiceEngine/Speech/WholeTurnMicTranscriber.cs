using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VoiceEngine.Http;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Mic capture + WAV encode for whole-utterance HTTP transcription: starts the
    /// mic on press, and on release ends it and hands the encoded utterance to
    /// <see cref="TranscribeWav"/>. When a fallback is configured, a failed or
    /// throwing transcription (offline, quota, 5xx) is logged and retried on it;
    /// a press that captured nothing to transcribe yields null with no HTTP call
    /// (LastTranscriptionMs stays 0).
    /// </summary>
    public abstract class WholeTurnMicTranscriber : ISpeechTranscriber
    {
        protected const int SampleRate = 16000;
        private const int LevelWindowSamples = 512;

        protected readonly SttOptions Options;
        private string _device;
        private AudioClip _clip;
        private bool _recording;
        private float _lastLevelTime;
        private WholeTurnMicTranscriber _fallback;

        protected abstract Task<string> TranscribeWav(byte[] wav);

        /// <summary>
        /// A transcriber set as its own fallback is ignored, so a failure cannot recurse into
        /// itself.
        /// </summary>
        public void SetFallback(WholeTurnMicTranscriber fallback) { _fallback = ReferenceEquals(fallback, this) ? null : fallback; }

        /// <summary>
        /// The level meter and its read window sit apart from the capture clip, so reading the
        /// level never consumes captured audio.
        /// </summary>
        private readonly MicLevelMeter _level = new MicLevelMeter(6f, 24f, 4f);
        private readonly float[] _levelWindow = new float[LevelWindowSamples];
        private int _lastLevelPosition = -1;

        protected WholeTurnMicTranscriber(SttOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            Options.Validate();
        }

        public bool IsRecording => _recording;
        public bool HasMic => Microphone.devices != null && Microphone.devices.Length > 0;

        /// <summary>Milliseconds of the last upload's API round-trip (0 when none happened).</summary>
        public double LastTranscriptionMs { get; protected set; }

        /// <summary>Seconds of the last press that were actually captured.</summary>
        public float LastCaptureSeconds { get; private set; }

        /// <summary>True when the last press filled the whole cap buffer — the
        /// speech was cut off and the reply is answering a truncated prompt.</summary>
        public bool LastCaptureTruncated { get; private set; }

        /// <summary>0–1 loudness of the mic RIGHT NOW while capturing (0 when idle).</summary>
        public float CurrentLevel
        {
            get
            {
                // The level reads 0 when idle, and sampling only happens when this getter is
                // polled.
                if (!_recording || _clip == null) return 0f;
                SampleLevel();
                return _level.Level;
            }
        }

        public bool StartRecording(out string error)
        {
            error = null;
            if (!HasMic)
            {
                error = "no microphone detected";
                return false;
            }
            if (_recording || _clip != null)
            {
                // A capture left over from a press whose release never ran is
                // discarded so this press starts on a fresh buffer.
                Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, "stale capture discarded; restarting mic for a fresh press"));
                // Ending the mic before a restart avoids Microphone.Start on a device that is
                // still recording.
                Microphone.End(_device);
                _recording = false;
                _clip = null;
            }
            // A null device selects the system default microphone.
            _device = null;
            // A non-looping clip stops by itself at MaxCaptureSeconds, which is how a cap hit is
            // later detected.
            _clip = Microphone.Start(_device, false, Options.MaxCaptureSeconds, SampleRate);
            if (_clip == null)
            {
                error = "Microphone.Start failed";
                return false;
            }
            _level.Reset();
            _lastLevelPosition = -1;
            _recording = true;
            return true;
        }

        public async Task<string> StopAndTranscribe()
        {
            // The stats are reset before the early return, so a release with no active press
            // reports 0 across the board.
            LastTranscriptionMs = 0;
            LastCaptureSeconds = 0f;
            LastCaptureTruncated = false;
            if (!_recording) return null;
            _recording = false;
            _level.Reset();

            // IsRecording must be read before End; afterwards it is false in every case.
            bool capped = !Microphone.IsRecording(_device); // auto-stopped at the cap
            int position = Microphone.GetPosition(_device);
            Microphone.End(_device);
            // After an auto-stop, GetPosition can no longer be trusted to give the length, so the
            // full clip length is used instead.
            if (capped && _clip != null) position = _clip.samples;
            LastCaptureTruncated = capped;
            // Example: 48000 samples at 16000 Hz give 3 seconds.
            LastCaptureSeconds = position / (float)SampleRate;
            if (capped) Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, $"mic cap hit ({Options.MaxCaptureSeconds}s); the captured buffer will be transcribed"));

            // An empty capture returns null without an HTTP call, and LastTranscriptionMs stays 0.
            if (_clip == null || position <= 0) return null;

            // GetData fills the array from offset 0, so its length sets how much audio is read.
            var all = new float[position * _clip.channels];
            _clip.GetData(all, 0);
            byte[] wav = EncodeWav(all, _clip.channels, _clip.frequency);
            // The clip is released before the await, so a new press during the upload starts clean
            // instead of taking the stale-capture path.
            _clip = null;
            return await TranscribeWithFallback(wav);
        }

        private async Task<string> TranscribeWithFallback(byte[] wav)
        {
            string transcript;
            try
            {
                transcript = await TranscribeWav(wav);
            }
            catch (Exception exception) when (_fallback != null) // offline / quota / 5xx — exception path must also fall over
            {
                Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, $"primary transcriber threw ({exception.Message}); trying configured fallback"));
                return await FallbackTranscribe(wav);
            }
            // Only null counts as failure; an empty string from the primary is returned without
            // trying the fallback.
            if (transcript != null || _fallback == null) return transcript;
            Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, "primary transcriber failed; trying configured fallback"));
            return await FallbackTranscribe(wav);
        }

        private async Task<string> FallbackTranscribe(byte[] wav)
        {
            string transcript = await _fallback.TranscribeWav(wav);
            // This adds to the primary's time, so the reported milliseconds cover both attempts.
            LastTranscriptionMs += _fallback.LastTranscriptionMs;
            return transcript;
        }

        public void Cancel()
        {
            if (_recording) Microphone.End(_device);
            _recording = false;
            _level.Reset();
            _clip = null;
        }

        /// <summary>Fold the newest captured samples into the level meter (unscaled time, so it never stops).</summary>
        private void SampleLevel()
        {
            int position = Microphone.GetPosition(_device);
            // Skips the window until a full 512 samples exist and skips when no new samples have
            // arrived, so the same window is never counted twice.
            if (position < LevelWindowSamples || position == _lastLevelPosition) return;
            float now = Time.unscaledTime;
            // The first reading assumes a 20 ms step; later steps are clamped to 0–0.1 s so a long
            // gap between polls cannot jump the meter.
            float elapsed = _lastLevelPosition < 0 ? 0.02f : Mathf.Clamp(now - _lastLevelTime, 0f, 0.1f);
            _clip.GetData(_levelWindow, position - LevelWindowSamples);
            _level.Push(MicLevelMeter.Rms(_levelWindow, 0, LevelWindowSamples), elapsed);
            _lastLevelPosition = position;
            _lastLevelTime = now;
        }

        /// <summary>
        /// Sends one transcription request and reads its transcript from the answer, tracing the request once to the
        /// sink as SpeechTranscription (redacted against the key). A thrown send is traced and rethrown for the fallback;
        /// an HTTP failure or a malformed answer is logged and answered null.
        /// </summary>
        protected async Task<string> SendTranscription(UnityWebRequest request, string service, string model, string apiKey,
            IAiTraceSink traceSink, string requestMetadata, Func<JObject, string> readTranscript)
        {
            string operationId = Guid.NewGuid().ToString("N");
            DateTime startedAtUtc = DateTime.UtcNow;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            string responseBody = null;
            string error = null;
            bool success = false;
            void Trace() => AiTrace.SafeRecord(traceSink, new AiTraceRecord(operationId, AiOperationKind.SpeechTranscription, service.ToLowerInvariant(), model,
                startedAtUtc, timer.Elapsed.TotalMilliseconds, success, request.responseCode > 0 ? request.responseCode : (long?)null,
                AiTrace.Redact(requestMetadata, apiKey), AiTrace.Redact(responseBody, apiKey), AiTrace.Redact(error, apiKey)));
            try
            {
                await request.SendWebRequest();
            }
            catch (Exception exception)
            {
                error = AiTrace.Redact(exception.Message, apiKey);
                Trace();
                throw;
            }
            finally
            {
                timer.Stop();
                LastTranscriptionMs = timer.Elapsed.TotalMilliseconds;
            }

            responseBody = request.downloadHandler.text;
            if (request.result != UnityWebRequest.Result.Success)
            {
                error = $"HTTP {request.responseCode}";
                Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, $"{service} transcription failed ({request.responseCode}): " + AiTrace.Redact(responseBody, apiKey)));
                Trace();
                return null;
            }
            try
            {
                string transcript = readTranscript(JObject.Parse(responseBody))?.Trim();
                success = !string.IsNullOrWhiteSpace(transcript);
                if (!success) error = "response held no transcript";
                return transcript;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, $"{service} transcription response was malformed: " + exception.Message));
                return null;
            }
            finally
            {
                Trace();
            }
        }

        /// <summary>Encode interleaved float samples as a canonical 16-bit PCM WAV.</summary>
        protected static byte[] EncodeWav(float[] samples, int channels, int sampleRate)
        {
            using (var stream = new MemoryStream(44 + samples.Length * 2))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size equals 36 header bytes plus the data bytes: 1000 samples give 36 +
                // 2000 = 2036.
                writer.Write(36 + samples.Length * 2);
                writer.Write(new[] { 'W', 'A', 'V', 'E' });
                writer.Write(new[] { 'f', 'm', 't', ' ' });
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(new[] { 'd', 'a', 't', 'a' });
                writer.Write(samples.Length * 2);
                // Clamping first keeps overdriven samples from wrapping around when converted to
                // short.
                foreach (float sample in samples) writer.Write((short)(Mathf.Clamp(sample, -1f, 1f) * 32767f));
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
