/*
 * Sends one captured utterance's WAV bytes to a Whisper transcription endpoint as a multipart POST
 * and returns the trimmed transcript text, or null when the key is missing, the HTTP call fails or
 * the reply cannot be parsed. TranscribeWav builds the bias prompt through
 * SttOptions.ComposeBiasPrompt, sends the request, records the elapsed time into
 * LastTranscriptionMs and reports the outcome through EmitAiTrace. Each request that is actually
 * sent produces one trace record, with the API key redacted from its metadata, body and error.
 * Exceptions from the send are traced and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VoiceEngine.DevLoop;
using VoiceEngine.Http;
using Debug = UnityEngine.Debug;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Whole-turn mic transcriber against Groq's OpenAI-compatible Whisper endpoint:
    /// one multipart POST per captured utterance, bias prompt carried inline.
    /// </summary>
    public sealed class GroqWhisperTranscriber : WholeTurnMicTranscriber
    {
        /// <summary>
        /// Taken from Options.ApiKeyOverride first, then the GROQ_API_KEY environment value; it may
        /// be empty, in which case no request is ever sent.
        /// </summary>
        private readonly string _apiKey;
        private readonly IAiTraceSink _traceSink;

        public GroqWhisperTranscriber(SttOptions options, IAiTraceSink traceSink = null) : base(options)
        {
            _apiKey = Options.ApiKeyOverride ?? EnvApiKey.Resolve("GROQ_API_KEY");
            _traceSink = traceSink;
            // A missing key only logs here rather than throwing, so construction succeeds and each
            // later TranscribeWav call returns null without tracing.
            if (string.IsNullOrEmpty(_apiKey))
            {
                Debug.LogError(DevLoopTags.Message(Options.LogTag, "GROQ_API_KEY is not set."));
            }
        }

        /// <summary>Groq's OpenAI-compatible Whisper transcription endpoint.</summary>
        private const string Endpoint = "https://api.groq.com/openai/v1/audio/transcriptions";
        /// <summary>Groq's hosted whisper-large-v3-turbo.</summary>
        private const string Model = "whisper-large-v3-turbo";

        /// <summary>
        /// Returns null for missing key, non-success HTTP result or malformed JSON; a parsed reply
        /// with no text returns that empty or null transcript but is traced as unsuccessful.
        /// </summary>
        protected override async Task<string> TranscribeWav(byte[] wav)
        {
            if (string.IsNullOrEmpty(_apiKey)) return null;

            // Composed once per turn: the length budget fitting is defined over this
            // exact string (SttOptions.ComposeBiasPrompt).
            var composedPrompt = SttOptions.ComposeBiasPrompt(
                Options.StaticBiasPrompt(), Options.DynamicBiasContext);

            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("file", wav, "utterance.wav", "audio/wav"),
                new MultipartFormDataSection("model", Model),
                new MultipartFormDataSection("response_format", "json"),
                new MultipartFormDataSection("language", Options.Language),
                new MultipartFormDataSection("temperature", "0"),
                new MultipartFormDataSection("prompt", composedPrompt),
            };

            // GROQ_BASE_URL, when set, stands for https://api.groq.com/openai/v1 (a local stand-in).
            string endpoint = EnvApiKey.Resolve("GROQ_BASE_URL") is string baseUrl ? baseUrl.TrimEnd('/') + "/audio/transcriptions" : Endpoint;
            using (var request = UnityWebRequest.Post(endpoint, form))
            {
                // Unity's timeout is in seconds, so a stalled request is abandoned after 30 s and
                // surfaces as a non-success result.
                request.timeout = 30;
                request.SetRequestHeader("Authorization", $"Bearer {_apiKey}");

                var operationId = Guid.NewGuid().ToString("N");
                var startedAtUtc = DateTime.UtcNow;
                // Captured before sending so the trace records what was asked, including the
                // capture length and whether it was truncated, without storing the audio itself.
                string requestMetadata = new JObject
                {
                    ["model"] = Model,
                    ["language"] = Options.Language,
                    ["prompt"] = composedPrompt,
                    ["capture_seconds"] = LastCaptureSeconds,
                    ["capture_truncated"] = LastCaptureTruncated,
                    ["audio_bytes"] = wav.Length
                }.ToString(Formatting.None);
                var timer = Stopwatch.StartNew();
                string responseBody = null;
                string error = null;
                var success = false;
                try
                {
                    await request.SendWebRequest();
                }
                catch (Exception exception)
                {
                    // Redacted here because EmitAiTrace redacts again only the strings it
                    // receives, and the exception message is rethrown untouched to the caller.
                    error = AiTrace.Redact(exception.Message, _apiKey);
                    EmitAiTrace(operationId, startedAtUtc, timer, success, request, requestMetadata, responseBody, error);
                    throw;
                }
                finally
                {
                    // Runs on both the normal and the exception path, so LastTranscriptionMs
                    // reflects the network time even when the send throws.
                    timer.Stop();
                    LastTranscriptionMs = timer.Elapsed.TotalMilliseconds;
                }

                responseBody = request.downloadHandler.text;
                // On this path the parsing block below is skipped, so the trace is emitted here
                // once and not again by that block's finally.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    error = $"HTTP {request.responseCode}";
                    Debug.LogWarning(DevLoopTags.Message(Options.LogTag, $"Whisper request failed ({request.responseCode}): " +
                              AiTrace.Redact(responseBody, _apiKey)));
                    EmitAiTrace(operationId, startedAtUtc, timer, success, request, requestMetadata, responseBody, error);
                    return null;
                }

                try
                {
                    var json = JObject.Parse(responseBody);
                    // A missing "text" field yields null rather than throwing; a reply of "  hi  "
                    // returns "hi" and marks success.
                    var transcript = ((string)json["text"])?.Trim();
                    success = !string.IsNullOrWhiteSpace(transcript);
                    if (!success) error = "response held no transcript";
                    return transcript;
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                    Debug.LogWarning(DevLoopTags.Message(Options.LogTag, $"Whisper response was malformed: {exception.Message}"));
                    return null;
                }
                finally
                {
                    // Emits after the return value is decided but before the method returns, so
                    // success and error reflect the parse outcome on both the normal and the
                    // malformed path.
                    EmitAiTrace(operationId, startedAtUtc, timer, success, request, requestMetadata, responseBody, error);
                }
            }
        }

        /// <summary>
        /// The status code is passed only when positive, so a request that never got a response
        /// records no code instead of zero.
        /// </summary>
        private void EmitAiTrace(
            string operationId,
            DateTime startedAtUtc,
            Stopwatch timer,
            bool success,
            UnityWebRequest request,
            string requestMetadata,
            string responseBody,
            string error)
        {
            AiTrace.SafeRecord(
                _traceSink,
                new AiTraceRecord(
                    operationId,
                    AiOperationKind.SpeechTranscription,
                    "groq",
                    Model,
                    startedAtUtc,
                    timer.Elapsed.TotalMilliseconds,
                    success,
                    request.responseCode > 0 ? request.responseCode : (long?)null,
                    AiTrace.Redact(requestMetadata, _apiKey),
                    AiTrace.Redact(responseBody, _apiKey),
                    AiTrace.Redact(error, _apiKey)));
        }
    }
}
