/*
 * Sends each finished utterance to OpenAI's transcription endpoint as one multipart upload. The
 * base class records and encodes the press, then calls TranscribeWav, which builds the bias fields
 * from the options, attaches a trace summary, and hands the request to SendTranscription. That
 * method reads the "text" field of the answer.
 */
using System;
using System.Collections.Generic;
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
            // An explicit key in the options wins over the environment variable.
            _apiKey = Options.ApiKeyOverride ?? EnvApiKey.Resolve("OPENAI_API_KEY");
            // A blank model name falls back to DefaultModel.
            _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
            _traceSink = traceSink;
            // A missing key only logs; construction still succeeds, and every later TranscribeWav
            // returns null.
            if (string.IsNullOrEmpty(_apiKey)) Debug.LogError(DevLoop.DevLoopTags.Message(Options.LogTag, "OPENAI_API_KEY is not set."));
        }

        protected override async System.Threading.Tasks.Task<string> TranscribeWav(byte[] wav)
        {
            // Returning null without a request lets the base class move on to its fallback
            // transcriber, if one is set.
            if (string.IsNullOrEmpty(_apiKey)) return null;
            string prompt;
            IReadOnlyList<string> keywords;
            IReadOnlyList<string> languages;
            // A structured bias context supplies the setting prompt, sanitized keywords and its
            // own language list; its Languages falls back to the single configured language when
            // null. Without a context, only the plain bias prompt is sent.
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
            // The WAV bytes, the model and a JSON response format are always sent; the optional
            // fields follow.
            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("file", wav, "utterance.wav", "audio/wav"),
                new MultipartFormDataSection("model", _model),
                new MultipartFormDataSection("response_format", "json"),
            };
            // A blank prompt is left off the form rather than sent empty.
            if (!string.IsNullOrWhiteSpace(prompt)) form.Add(new MultipartFormDataSection("prompt", prompt));
            // Each language and each keyword becomes its own repeated array field, so an empty
            // keyword list adds no fields.
            foreach (string language in languages) form.Add(new MultipartFormDataSection("languages[]", language));
            foreach (string keyword in keywords) form.Add(new MultipartFormDataSection("keywords[]", keyword));
            // OPENAI_BASE_URL, when set, stands for https://api.openai.com/v1 (a local stand-in).
            string endpoint = EnvApiKey.Resolve("OPENAI_BASE_URL") is string baseUrl ? baseUrl.TrimEnd('/') + "/audio/transcriptions" : Endpoint;
            using var request = UnityWebRequest.Post(endpoint, form);
            // The timeout is in seconds.
            request.timeout = 30;
            request.SetRequestHeader("Authorization", "Bearer " + _apiKey);

            // This summary is only for the trace record. SendTranscription redacts it against the
            // key before recording it.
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
            // SendTranscription trims the text. It returns null on an HTTP failure or a malformed
            // answer, and rethrows a failed send so the base class can fall over.
            return await SendTranscription(request, "OpenAI", _model, _apiKey, _traceSink, requestMetadata, answer => (string)answer["text"]);
        }
    }
}
