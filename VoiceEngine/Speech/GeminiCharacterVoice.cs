using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;
using VoiceEngine.Http;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// A character's spoken line written by Gemini generateContent, without tools: the persona
    /// instruction is the system prompt, and the situation, any acknowledgement already spoken
    /// and the moment make the user turn. A reply that is only the options' nothing sentinel
    /// comes back as null.
    /// </summary>
    public sealed class GeminiCharacterVoice : ICharacterVoice
    {
        /// <summary>One short spoken line; the rest of the budget covers minimal thinking.</summary>
        private const int MaxOutputTokens = 256;

        private readonly string _instruction;
        private readonly CharacterVoiceOptions _options;
        private readonly IAiTraceSink _traceSink;
        private readonly string _apiKey;

        public GeminiCharacterVoice(string instruction, CharacterVoiceOptions options, IAiTraceSink traceSink = null)
        {
            _instruction = instruction;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _traceSink = traceSink;
            _apiKey = EnvApiKey.Resolve("GEMINI_API_KEY");
        }

        public async Task<string> RespondAsync(string moment, string situation, string alreadyAcknowledged = null)
        {
            // Without a key no request is sent; the failure lets a fallback voice or the caller's
            // scripted line take over.
            if (string.IsNullOrEmpty(_apiKey)) throw new InvalidOperationException("GEMINI_API_KEY is not set.");

            var requestBody = new JObject
            {
                ["systemInstruction"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = _instruction }) },
                ["contents"] = new JArray(new JObject { ["role"] = "user", ["parts"] = new JArray(new JObject { ["text"] = UserMessage(moment, situation, alreadyAcknowledged) }) }),
                ["generationConfig"] = new JObject { ["maxOutputTokens"] = MaxOutputTokens, ["thinkingConfig"] = GeminiApi.ThinkingConfig(_options.Model) },
            };

            using var request = new UnityWebRequest(GeminiApi.GenerateContentUrl(_options.Model, _apiKey), "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestBody.ToString(Formatting.None))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30,
            };
            request.SetRequestHeader("content-type", "application/json");

            string id = Guid.NewGuid().ToString("N");
            var started = DateTime.UtcNow;
            var clock = Stopwatch.StartNew();
            string responseBody = null;
            int? inputTokens = null, outputTokens = null;
            bool ok = false;
            string err = null;
            try
            {
                await request.SendWebRequest();
                responseBody = request.downloadHandler.text;
                if (request.result != UnityWebRequest.Result.Success)
                    throw new Exception($"Gemini dialogue request failed ({request.responseCode}): {Excerpt(AiTrace.Redact(responseBody, _apiKey))}");

                JObject document;
                try { document = JObject.Parse(responseBody); }
                catch (JsonException ex) { throw new Exception($"Gemini dialogue response malformed ({request.responseCode}): {Excerpt(responseBody)}", ex); }
                inputTokens = (int?)document["usageMetadata"]?["promptTokenCount"];
                outputTokens = (int?)document["usageMetadata"]?["candidatesTokenCount"];

                // The line is the text of the first candidate's parts, thought parts left out.
                var parts = (document["candidates"] as JArray)?.Count > 0 ? document["candidates"][0]?["content"]?["parts"] as JArray : null;
                if (parts == null) throw new Exception($"Gemini dialogue response malformed ({request.responseCode}): {Excerpt(responseBody)}");
                var line = new StringBuilder();
                foreach (var part in parts)
                    if ((bool?)part?["thought"] != true) line.Append((string)part?["text"]);
                string reply = line.ToString().Trim();
                ok = true;
                // The sentinel (with or without its brackets) and an empty reply both mean there
                // is nothing to say.
                return reply.Length == 0 || FollowUpSuppression.IsSuppressed(reply, _options.NothingSentinel) ? null : reply;
            }
            catch (Exception ex)
            {
                err = AiTrace.Redact(ex.Message, _apiKey);
                throw;
            }
            finally
            {
                clock.Stop();
                AiTrace.SafeRecord(_traceSink, new AiTraceRecord(
                    id, AiOperationKind.CharacterDialogue, "gemini", _options.Model, started,
                    clock.Elapsed.TotalMilliseconds, ok,
                    request.responseCode > 0 ? (long?)request.responseCode : null,
                    AiTrace.Redact(requestBody.ToString(Formatting.None), _apiKey),
                    AiTrace.Redact(responseBody, _apiKey),
                    err, inputTokens, outputTokens));
            }
        }

        /// <summary>
        /// The moment to answer, quoted, on the first line; then the situation; then what was
        /// already said aloud for this turn.
        /// </summary>
        private static string UserMessage(string moment, string situation, string alreadyAcknowledged)
        {
            var message = new StringBuilder("MOMENT: \"").Append(moment).Append('"');
            if (!string.IsNullOrWhiteSpace(situation))
                message.Append("\n\nSITUATION:\n").Append(situation.Trim());
            if (!string.IsNullOrWhiteSpace(alreadyAcknowledged))
                message.Append("\n\nACKNOWLEDGEMENT ALREADY SPOKEN: \"").Append(alreadyAcknowledged.Trim()).Append('"');
            return message.ToString();
        }

        private static string Excerpt(string body)
        {
            if (string.IsNullOrEmpty(body)) return "<empty body>";
            return body.Length > 1000 ? body.Substring(0, 1000) + "…" : body;
        }
    }
}
