using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Networking;
using VoiceEngine.Http;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// <see cref="ISpeechTranscriber"/> backed by OpenAI's batch transcription endpoint:
    /// owns the mic, and on each press holds the captured clip and posts it when the
    /// hold ends (model configurable — gpt-transcribe by default).
    /// </summary>
    public sealed class OpenAiTranscriber : WholeTurnMicTranscriber
    {
        private const string Endpoint = "https://api.openai.com/v1/audio/transcriptions";

        public const string DefaultModel = "gpt-transcribe";

        private readonly string _apiKey;
        private readonly string _model;
        private readonly IAiTraceSink _traceSink;

        public OpenAiTranscriber(SttOptions options, IAiTraceSink traceSink = null, string model = DefaultModel)
            : base(options)
        {
            // An explicit key in the options wins over the environment variable; a missing key
            // only logs here, and every later call to TranscribeWav returns null without sending
            // anything.
            _apiKey = Options.ApiKeyOverride ?? EnvApiKey.Resolve("OPENAI_API_KEY");
            // A blank model name falls back to the default rather than being posted as an empty
            // form field.
            _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
            _traceSink = traceSink;
            if (string.IsNullOrEmpty(_apiKey)) Debug.LogError(DevLoop.DevLoopTags.Message(Options.LogTag, "OPENAI_API_KEY is not set."));
        }

        protected override async System.Threading.Tasks.Task<string> TranscribeWav(byte[] wav)
        {
            // Null, not an exception, so the base class treats a missing key as a failed
            // transcription and can try the fallback.
            if (string.IsNullOrEmpty(_apiKey)) return null;
            string prompt;
            IReadOnlyList<string> keywords;
            IReadOnlyList<string> languages;
            // A structured bias context takes precedence over the flat BiasPrompt; only that path
            // sends keywords, and its Languages list can still fall back to the single configured
            // language when null.
            if (Options.BiasContext != null)
            {
                prompt = SttOptions.ComposeBiasPrompt(Options.BiasContext.SettingPrompt, Options.DynamicBiasContext);
                keywords = Options.BiasContext.SanitizedKeywords();
                languages = Options.BiasContext.Languages ?? new[] { Options.Language };
            }
            else
            {
                prompt = SttOptions.ComposeBiasPrompt(Options.BiasPrompt, Options.DynamicBiasContext);
                keywords = Array.Empty<string>();
                languages = new[] { Options.Language };
            }
            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("file", wav, "utterance.wav", "audio/wav"),
                new MultipartFormDataSection("model", _model),
                new MultipartFormDataSection("response_format", "json"),
            };
            // The prompt field is left out entirely when blank, so no empty prompt is sent.
            if (!string.IsNullOrWhiteSpace(prompt)) form.Add(new MultipartFormDataSection("prompt", prompt));
            foreach (string language in languages) form.Add(new MultipartFormDataSection("languages[]", language));
            foreach (string keyword in keywords) form.Add(new MultipartFormDataSection("keywords[]", keyword));
            // OPENAI_BASE_URL, when set, stands for https://api.openai.com/v1 (a local stand-in).
            string endpoint = EnvApiKey.Resolve("OPENAI_BASE_URL") is string baseUrl ? baseUrl.TrimEnd('/') + "/audio/transcriptions" : Endpoint;
            using var request = UnityWebRequest.Post(endpoint, form);
            request.timeout = 30;
            request.SetRequestHeader("Authorization", "Bearer " + _apiKey);

            string operationId = Guid.NewGuid().ToString("N");
            DateTime startedAtUtc = DateTime.UtcNow;
            // Built before the send so that every trace outcome (thrown, HTTP failure, malformed
            // body, success) carries the same request description.
            string requestMetadata = new JObject
            {
                ["model"] = _model,
                ["prompt"] = prompt,
                ["keywords_count"] = keywords.Count,
                ["languages"] = string.Join(",", languages),
                ["capture_seconds"] = LastCaptureSeconds,
                ["capture_truncated"] = LastCaptureTruncated,
                ["audio_bytes"] = wav.Length,
            }.ToString(Newtonsoft.Json.Formatting.None);
            var timer = Stopwatch.StartNew();
            string responseBody = null;
            string error = null;
            bool success = false;

            try
            {
                // An exception here is traced at once and rethrown, because the finally below only
                // records timing; the base class catches the rethrow to try its fallback.
                await request.SendWebRequest();
            }
            catch (Exception exception)
            {
                error = AiTrace.Redact(exception.Message, _apiKey);
                Trace(operationId, startedAtUtc, timer.Elapsed.TotalMilliseconds, false, request, requestMetadata, responseBody, error);
                throw;
            }
            finally
            {
                timer.Stop();
                // Recorded on both paths, so LastTranscriptionMs reflects the round-trip even when
                // the request threw.
                LastTranscriptionMs = timer.Elapsed.TotalMilliseconds;
            }

            // Read before the status check so a failed response body can be logged and traced.
            responseBody = request.downloadHandler.text;
            if (request.result != UnityWebRequest.Result.Success)
            {
                error = $"HTTP {request.responseCode}";
                Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, $"OpenAI transcription failed ({request.responseCode}): " + AiTrace.Redact(responseBody, _apiKey)));
                Trace(operationId, startedAtUtc, timer.Elapsed.TotalMilliseconds, false, request, requestMetadata, responseBody, error);
                // A non-success HTTP result returns null instead of throwing, which the base class
                // also treats as a failure that may go to the fallback.
                return null;
            }
            try
            {
                // A missing or whitespace-only "text" counts as a failure in the trace, yet the
                // trimmed value (possibly empty or null) is still returned as is.
                string transcript = ((string)JObject.Parse(responseBody)["text"])?.Trim();
                success = !string.IsNullOrWhiteSpace(transcript);
                if (!success) error = "response held no transcript";
                return transcript;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                Debug.LogWarning(DevLoop.DevLoopTags.Message(Options.LogTag, "OpenAI transcription response was malformed: " + exception.Message));
                return null;
            }
            finally
            {
                // This finally runs after either return above, so the success path and the
                // malformed path each produce exactly one trace record.
                Trace(operationId, startedAtUtc, timer.Elapsed.TotalMilliseconds, success, request, requestMetadata, responseBody, error);
            }
        }

        /// <summary>
        /// A responseCode of 0 means no HTTP response was received and is recorded as null; every
        /// free-text field is redacted against the API key.
        /// </summary>
        private void Trace(string operationId, DateTime startedAtUtc, double durationMs, bool success, UnityWebRequest request, string requestMetadata, string responseBody, string error)
            => AiTrace.SafeRecord(_traceSink, new AiTraceRecord(operationId, AiOperationKind.SpeechTranscription, "openai", _model, startedAtUtc, durationMs, success, request.responseCode > 0 ? request.responseCode : (long?)null, AiTrace.Redact(requestMetadata, _apiKey), AiTrace.Redact(responseBody, _apiKey), AiTrace.Redact(error, _apiKey)));
    }
}
