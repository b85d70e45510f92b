using System;
using System.Collections.Generic;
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
    /// Whole-turn mic transcriber against ElevenLabs' Scribe speech-to-text: one multipart POST per
    /// captured utterance, the bias vocabulary carried as key terms.
    /// </summary>
    public sealed class ElevenLabsScribeTranscriber : WholeTurnMicTranscriber
    {
        /// <summary>ElevenLabs' speech-to-text endpoint.</summary>
        private const string Endpoint = "https://api.elevenlabs.io/v1/speech-to-text";

        public const string DefaultModel = "scribe_v2";

        private readonly string _apiKey;
        private readonly string _model;
        private readonly IAiTraceSink _traceSink;

        public ElevenLabsScribeTranscriber(SttOptions options, IAiTraceSink traceSink = null, string model = DefaultModel) : base(options)
        {
            // As Groq's: an explicit override wins even when empty; without a key nothing is sent.
            _apiKey = Options.ApiKeyOverride ?? EnvApiKey.Resolve("ELEVENLABS_API_KEY");
            _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
            _traceSink = traceSink;
            if (string.IsNullOrEmpty(_apiKey)) Debug.LogError(DevLoopTags.Message(Options.LogTag, "ELEVENLABS_API_KEY is not set."));
        }

        protected override async Task<string> TranscribeWav(byte[] wav)
        {
            // Null, so the base class tries the fallback.
            if (string.IsNullOrEmpty(_apiKey)) return null;
            IReadOnlyList<string> keyterms = Options.BiasContext?.SanitizedKeywords() ?? (IReadOnlyList<string>)Array.Empty<string>();
            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("file", wav, "utterance.wav", "audio/wav"),
                new MultipartFormDataSection("model_id", _model),
                new MultipartFormDataSection("language_code", Options.Language),
            };
            foreach (string keyterm in keyterms) form.Add(new MultipartFormDataSection("keyterms", keyterm));

            // ELEVENLABS_BASE_URL, when set, stands for https://api.elevenlabs.io (a local stand-in), as for the voices.
            string endpoint = EnvApiKey.Resolve("ELEVENLABS_BASE_URL") is string baseUrl ? baseUrl.TrimEnd('/') + "/v1/speech-to-text" : Endpoint;
            using var request = UnityWebRequest.Post(endpoint, form);
            request.timeout = 30;
            request.SetRequestHeader("xi-api-key", _apiKey);
            string requestMetadata = new JObject
            {
                ["model"] = _model,
                ["language"] = Options.Language,
                ["keyterms"] = string.Join(", ", keyterms),
                ["capture_seconds"] = LastCaptureSeconds,
                ["capture_truncated"] = LastCaptureTruncated,
                ["audio_bytes"] = wav.Length,
            }.ToString(Formatting.None);
            return await SendTranscription(request, "ElevenLabs", _model, _apiKey, _traceSink, requestMetadata, answer => (string)answer["text"]);
        }
    }
}
