using System;
using System.Collections.Generic;
using System.Text;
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
    /// Whole-turn mic transcriber against Deepgram's pre-recorded transcription: the WAV posted as the body,
    /// the bias vocabulary carried as keyword boosts.
    /// </summary>
    public sealed class DeepgramTranscriber : WholeTurnMicTranscriber
    {
        /// <summary>Deepgram's pre-recorded transcription endpoint.</summary>
        private const string Endpoint = "https://api.deepgram.com/v1/listen";
        /// <summary>Deepgram's Nova-2, which takes keyword boosts.</summary>
        private const string Model = "nova-2";

        private readonly string _apiKey;
        private readonly IAiTraceSink _traceSink;

        public DeepgramTranscriber(SttOptions options, IAiTraceSink traceSink = null) : base(options)
        {
            // As Groq's: an explicit override wins even when empty; without a key nothing is sent.
            _apiKey = Options.ApiKeyOverride ?? EnvApiKey.Resolve("DEEPGRAM_API_KEY");
            _traceSink = traceSink;
            if (string.IsNullOrEmpty(_apiKey)) Debug.LogError(DevLoopTags.Message(Options.LogTag, "DEEPGRAM_API_KEY is not set."));
        }

        protected override async Task<string> TranscribeWav(byte[] wav)
        {
            // Null, so the base class tries the fallback.
            if (string.IsNullOrEmpty(_apiKey)) return null;
            IReadOnlyList<string> keywords = Options.BiasContext?.SanitizedKeywords() ?? (IReadOnlyList<string>)Array.Empty<string>();
            // DEEPGRAM_BASE_URL, when set, stands for https://api.deepgram.com (a local stand-in).
            string endpoint = EnvApiKey.Resolve("DEEPGRAM_BASE_URL") is string baseUrl ? baseUrl.TrimEnd('/') + "/v1/listen" : Endpoint;
            var url = new StringBuilder(endpoint).Append("?model=").Append(Model).Append("&language=").Append(Uri.EscapeDataString(Options.Language));
            foreach (string keyword in keywords) url.Append("&keywords=").Append(Uri.EscapeDataString(keyword));
            using var request = new UnityWebRequest(url.ToString(), "POST")
            {
                uploadHandler = new UploadHandlerRaw(wav),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30,
            };
            request.SetRequestHeader("Content-Type", "audio/wav");
            request.SetRequestHeader("Authorization", "Token " + _apiKey);
            string requestMetadata = new JObject
            {
                ["model"] = Model,
                ["language"] = Options.Language,
                ["keywords"] = string.Join(", ", keywords),
                ["capture_seconds"] = LastCaptureSeconds,
                ["capture_truncated"] = LastCaptureTruncated,
                ["audio_bytes"] = wav.Length,
            }.ToString(Formatting.None);
            // The first channel's best alternative.
            return await SendTranscription(request, "Deepgram", Model, _apiKey, _traceSink, requestMetadata,
                answer => (string)answer["results"]["channels"][0]["alternatives"][0]["transcript"]);
        }
    }
}
