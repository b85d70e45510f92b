/*
 * Turns an utterance into ParsedCommand values with one Gemini generateContent call. BuildRequest
 * assembles the system prompt, the user message, function declarations whose schemas pass through
 * GeminiSchema.Translate, and the generation settings. ParseAsync sends the request, and
 * ExtractCommands reads function calls from the first candidate. Whether the call succeeds or
 * throws, ParseAsync's finally block stores LastUsage and records a redacted trace. Warmup sends a
 * one-token request ahead of time and only logs. LastUsage is per-instance state, reset at the
 * start of each parse, so it reflects whichever parse finished last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VoiceEngine.DevLoop;
using VoiceEngine.Http;
using Debug = UnityEngine.Debug;

namespace VoiceEngine.Parsing
{
    /// <summary>
    /// Text command parser backed by Gemini function calling: the system prompt
    /// is derived from the game's vocabulary and each vocabulary Tool becomes an
    /// OpenAPI function declaration.
    /// </summary>
    public sealed class GeminiCommandParser : ICommandParser, IWarmableParser
    {
        private readonly ICommandVocabulary _vocabulary;
        private readonly string _apiKey;
        private readonly IAiTraceSink _traceSink;

        /// <summary>
        /// Model is read per request for both the URL path and ThinkingConfig, so changing it
        /// changes both from the next call on.
        /// </summary>
        public string Model { get; set; } = "gemini-3.1-flash-lite";
        public int MaxTokens = 512;

        public GeminiCommandParser(
            ICommandVocabulary vocab,
            string apiKeyOverride = null,
            IAiTraceSink traceSink = null)
        {
            _vocabulary = vocab ?? throw new ArgumentNullException(nameof(vocab));
            // A constructor override wins over the environment; a missing key only logs here, and
            // ParseAsync still sends requests while Warmup skips them.
            _apiKey = apiKeyOverride ?? EnvApiKey.Resolve("GEMINI_API_KEY");
            _traceSink = traceSink;
            if (string.IsNullOrEmpty(_apiKey))
                Debug.LogError(DevLoopTags.Message(DevLoopTags.Parse, "GEMINI_API_KEY is not set."));
        }

        /// <summary>
        /// Null after a noise skip, a failure before usage is read, or a response lacking either
        /// token count.
        /// </summary>
        public (int inputTokens, int outputTokens)? LastUsage { get; private set; }

        /// <summary>
        /// Pre-pays DNS + TLS to the generateContent host with a one-token request,
        /// so the first real parse reuses the pooled connection. Warmup is an
        /// optimisation only: errors are logged and swallowed, never rethrown.
        /// </summary>
        public async void Warmup()
        {
            // With no key nothing is sent.
            if (string.IsNullOrEmpty(_apiKey)) return;
            try
            {
                var body = new JObject
                {
                    ["contents"] = new JArray(new JObject { ["role"] = "user", ["parts"] = new JArray(new JObject { ["text"] = "ping" }) }),
                    ["generationConfig"] = new JObject { ["maxOutputTokens"] = 1, ["thinkingConfig"] = ThinkingConfig(Model) },
                };
                using var request = Request(body);
                float started = Time.realtimeSinceStartup;
                // The awaiter does not surface request.result, so any completed request, error
                // responses included, reaches the timing log; only thrown exceptions reach the
                // catch.
                await request.SendWebRequest();
                Debug.Log(DevLoopTags.Message(DevLoopTags.Parse,
                    $"gemini connection warmed in {Time.realtimeSinceStartup - started:0.0}s"));
            }
            catch (Exception e)
            {
                Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Parse,
                    $"warmup failed (non-fatal): {e.Message}"));
            }
        }

        public async Task<List<ParsedCommand>> ParseAsync(string utterance, string worldContext = null,
            IReadOnlyList<string> recentDialogue = null, IReadOnlyCollection<string> availableTools = null)
        {
            // Cleared first so a noise skip or early throw leaves no count from an earlier call.
            LastUsage = null;

            // Hard guard: never call the API on obvious noise.
            if (_vocabulary.IsObviousNoise(utterance)) return new List<ParsedCommand>();

            // The body is built before sending so the finally block can trace exactly what was
            // sent.
            var requestBody = BuildRequest(utterance, worldContext, recentDialogue, availableTools);

            using var request = Request(requestBody);
            string id = Guid.NewGuid().ToString("N");
            var started = DateTime.UtcNow;
            var clock = Stopwatch.StartNew();
            string responseBodyOut = null;
            (int input, int output)? usageOut = null;
            bool ok = false;
            string err = null;
            try
            {
                await request.SendWebRequest();
                // The body is read before the status check so failed responses also reach the
                // trace.
                responseBodyOut = request.downloadHandler.text;

                // Any non-success result becomes an exception carrying the status code and a
                // key-redacted excerpt of at most 1000 characters.
                if (request.result != UnityWebRequest.Result.Success)
                    throw new Exception($"{DevLoopTags.Parse} Gemini request failed ({request.responseCode}): {BodyExcerpt(AiTrace.Redact(responseBodyOut, new[] { _apiKey }))}");

                var commands = ExtractCommands(responseBodyOut, request.responseCode, _vocabulary, availableTools, out usageOut);
                ok = true;
                return commands;
            }
            catch (Exception ex)
            {
                // Only the redacted message is kept for the trace; the bare throw rethrows the
                // original exception with its stack trace.
                err = AiTrace.Redact(ex.Message, new[] { _apiKey });
                throw;
            }
            finally
            {
                clock.Stop();
                // usageOut is passed by reference, so a response whose counts parsed but whose
                // parts were malformed still reports token usage.
                LastUsage = usageOut;
                // A response code of 0 or less is traced as null rather than a number.
                AiTrace.SafeRecord(_traceSink, new AiTraceRecord(
                    id, AiOperationKind.CommandParsing, "gemini", Model, started,
                    clock.Elapsed.TotalMilliseconds, ok,
                    request.responseCode > 0 ? (long?)request.responseCode : null,
                    AiTrace.Redact(requestBody.ToString(Formatting.None), new[] { _apiKey }),
                    AiTrace.Redact(responseBodyOut, new[] { _apiKey }),
                    err,
                    usageOut?.input, usageOut?.output));
            }
        }

        /// <summary>
        /// Static and fed its inputs explicitly, so response handling can be exercised without a
        /// network request.
        /// </summary>
        internal static List<ParsedCommand> ExtractCommands(string responseBody, long responseCode,
            ICommandVocabulary vocabulary, IReadOnlyCollection<string> availableTools, out (int input, int output)? usage)
        {
            if (vocabulary == null) throw new ArgumentNullException(nameof(vocabulary));
            // One message serves every shape failure below, e.g. a 1500-character body appears as
            // its first 1000 characters plus an ellipsis.
            string malformed = $"{DevLoopTags.Parse} Gemini response malformed ({responseCode}): {BodyExcerpt(responseBody)}";
            JObject document;
            try { document = JObject.Parse(responseBody); }
            catch (JsonException ex) { throw new Exception(malformed, ex); }

            // A missing token casts to null; usage needs both counts, so a prompt count of 120
            // with no candidate count yields null.
            int? input = (int?)document["usageMetadata"]?["promptTokenCount"];
            int? output = (int?)document["usageMetadata"]?["candidatesTokenCount"];
            usage = input.HasValue && output.HasValue ? (input.Value, output.Value) : ((int, int)?)null;

            var candidates = document["candidates"] as JArray;
            // Only the first candidate is read; a missing or empty candidates array ends in the
            // malformed exception.
            var content = candidates?.Count > 0 ? candidates[0] as JObject : null;
            if (!(content?["content"]?["parts"] is JArray parts)) throw new Exception(malformed);

            var results = new List<ParsedCommand>();
            foreach (var part in parts)
            {
                // Parts without a functionCall, such as plain text, are skipped, so a text-only
                // reply yields an empty list rather than an error.
                if (!(part?["functionCall"] is JObject call)) continue;
                string tool = (string)call["name"];
                // A missing name or args of any non-object type, e.g. an array, rejects the whole
                // response; absent args pass through as null.
                if (string.IsNullOrEmpty(tool) || (call["args"] != null && !(call["args"] is JObject)))
                    throw new Exception(malformed);
                // Unavailable tools are dropped with a warning, so other calls in the same reply
                // still take effect.
                if (!vocabulary.IsToolAvailable(tool, availableTools))
                {
                    Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Parse, $"Gemini returned unavailable tool '{tool}'; ignoring it."));
                    continue;
                }

                // Results keep the order of the parts in the reply.
                results.Add(ParsedCommand.Create(tool, call["args"] as JObject));
            }

            return results;
        }

        /// <summary>
        /// AUTO leaves the model free to answer without a function call, which ExtractCommands
        /// turns into an empty list.
        /// </summary>
        internal JObject BuildRequest(string utterance, string worldContext, IReadOnlyList<string> recentDialogue, IReadOnlyCollection<string> availableTools)
            => new JObject
            {
                ["systemInstruction"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = _vocabulary.SystemPrompt() }) },
                ["contents"] = new JArray(new JObject { ["role"] = "user", ["parts"] = new JArray(new JObject { ["text"] = CommandUserMessage.BuildUserMessage(_vocabulary, utterance, worldContext, recentDialogue) }) }),
                ["tools"] = new JArray(new JObject { ["functionDeclarations"] = FunctionDeclarations(availableTools) }),
                ["toolConfig"] = new JObject { ["functionCallingConfig"] = new JObject { ["mode"] = "AUTO" } },
                ["generationConfig"] = new JObject { ["maxOutputTokens"] = MaxTokens, ["thinkingConfig"] = ThinkingConfig(Model) },
            };

        internal JArray FunctionDeclarations(IReadOnlyCollection<string> availableTools)
        {
            var declarations = new JArray();
            // The vocabulary supplies the list, already narrowed by availableTools. A missing
            // input_schema becomes an empty parameters object, while a non-object one makes the
            // cast throw.
            foreach (JObject tool in _vocabulary.ToolDefinitions(availableTools))
                declarations.Add(new JObject
                {
                    ["name"] = tool["name"]?.DeepClone(),
                    ["description"] = tool["description"]?.DeepClone(),
                    ["parameters"] = GeminiSchema.Translate((JObject)tool["input_schema"]),
                });
            return declarations;
        }

        private static JObject ThinkingConfig(string model) => GeminiApi.ThinkingConfig(model);

        private UnityWebRequest Request(JObject body)
        {
            // A 30-second timeout bounds each request.
            var request = new UnityWebRequest(RequestUrl(), "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Formatting.None))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30,
            };
            request.SetRequestHeader("content-type", "application/json");
            return request;
        }

        private string RequestUrl() => GeminiApi.GenerateContentUrl(Model, _apiKey);

        private static string BodyExcerpt(string body)
        {
            // Both empty and null bodies read as "<empty body>", so the error text never ends
            // blank.
            if (string.IsNullOrEmpty(body)) return "<empty body>";
            return body.Length > 1000 ? body.Substring(0, 1000) + "…" : body;
        }
    }

    /// <summary>
    /// Derives Gemini function parameters from a vocabulary tool's JSON Schema
    /// input_schema, keeping only the keywords of the OpenAPI subset Gemini accepts.
    /// </summary>
    internal static class GeminiSchema
    {
        /// <summary>
        /// Recursively copies only the listed keywords, dropping the rest at every depth. For
        /// example, {"type":"integer","minimum":1,"default":3} becomes
        /// {"type":"integer","minimum":1}; a null schema yields an empty object.
        /// </summary>
        internal static JObject Translate(JObject schema)
        {
            if (schema == null) return new JObject();
            var result = new JObject();
            foreach (JProperty property in schema.Properties())
            {
                switch (property.Name)
                {
                    case "type": case "description": case "enum": case "required":
                    case "minItems": case "maxItems": case "minimum": case "maximum": case "nullable":
                        result[property.Name] = property.Value.DeepClone();
                        break;
                    case "properties":
                        var properties = new JObject();
                        // Each nested property schema, like items at the next step, must be a JSON
                        // object; any other shape makes the cast throw.
                        foreach (JProperty nested in ((JObject)property.Value).Properties())
                            properties[nested.Name] = Translate((JObject)nested.Value);
                        result[property.Name] = properties;
                        break;
                    case "items":
                        result[property.Name] = Translate((JObject)property.Value);
                        break;
                }
            }
            return result;
        }
    }
}
