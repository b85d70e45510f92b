/*
 * Turns a spoken transcript into a list of tool commands by posting it to the Anthropic Messages
 * API and reading back the tool_use blocks. ParseAsync first asks the vocabulary whether the
 * utterance is noise. It then builds the JSON body from the vocabulary's system prompt, tool
 * definitions and labelled user turn, sends it through Request, and hands the raw reply to
 * ExtractCommands. ExtractCommands drops tools outside the allowed set and wraps the rest as
 * ParsedCommand objects. LastUsage is reset at the start of each parse and filled from the reply's
 * token counts, while Warmup opens the connection early through the same Request helper.
 */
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

namespace VoiceEngine.Parsing
{
    /// <summary>
    /// Transcript -> native tool_use commands through claude-haiku-4-5. The key comes from the
    /// constructor override or from ANTHROPIC_API_KEY via EnvApiKey.
    /// </summary>
    public sealed class AnthropicCommandParser : ICommandParser, IWarmableParser
    {
        const string Endpoint = "https://api.anthropic.com/v1/messages";
        const string ApiVersion = "2023-06-01";

        readonly ICommandVocabulary _vocabulary;
        readonly string _apiKey;
        public string Model { get; set; } = "claude-haiku-4-5";
        /// <summary>
        /// Caps the reply length for real parses; Warmup sends 1 instead.
        /// </summary>
        public int MaxTokens = 512;

        public AnthropicCommandParser(ICommandVocabulary vocab, string apiKeyOverride = null)
        {
            _vocabulary = vocab ?? throw new ArgumentNullException(nameof(vocab));
            // Only null falls through to the environment lookup, so an empty override is kept as
            // is; a missing key is only logged, so construction still succeeds.
            _apiKey = apiKeyOverride ?? EnvApiKey.Resolve("ANTHROPIC_API_KEY");
            if (string.IsNullOrEmpty(_apiKey))
                Debug.LogError(DevLoopTags.Message(
                    "[parse]", "ANTHROPIC_API_KEY is not set."));
        }

        // Token usage of the last ParseAsync call ({input, output}).
        public (int inputTokens, int outputTokens)? LastUsage { get; private set; }

        /// <summary>
        /// Primes DNS/TCP/TLS to the endpoint before the first utterance with a tiny real call
        /// (max_tokens 1, a trivial user turn).
        /// </summary>
        public async void Warmup()
        {
            if (string.IsNullOrEmpty(_apiKey)) return;   // key missing already surfaces at first real call
            try
            {
                var body = new JObject
                {
                    ["model"] = Model,
                    ["max_tokens"] = 1,
                    ["messages"] = new JArray(new JObject
                    {
                        ["role"] = "user",
                        ["content"] = "ping"
                    }),
                };
                using (var req = Request(body))
                {
                    float t0 = Time.realtimeSinceStartup;
                    // Because the method is async void, no caller can observe an exception, which
                    // leaves the catch below as the only handler.
                    await req.SendWebRequest();
                    // The logged time covers the whole round trip, whatever the response status
                    // was.
                    Debug.Log(DevLoopTags.Message("[parse]",
                        $"anthropic connection warmed in {Time.realtimeSinceStartup - t0:0.0}s"));
                }
            }
            catch (Exception e)
            {
                // Warmup is an optimisation and must never take the game down; the first real
                // ParseAsync call will surface the error.
                Debug.LogWarning(DevLoopTags.Message("[parse]", $"warmup failed (non-fatal): {e.Message}"));
            }
        }

        public async Task<List<ParsedCommand>> ParseAsync(string utterance,
            string worldContext = null, IReadOnlyList<string> recentDialogue = null,
            IReadOnlyCollection<string> availableTools = null)
        {
            // Resetting first means a noise early return or a thrown failure leaves LastUsage null
            // instead of the previous call's counts.
            LastUsage = null;
            // Obvious non-speech would otherwise burn a real call.
            if (_vocabulary.IsObviousNoise(utterance)) return new List<ParsedCommand>();
            var body = BuildRequest(utterance, worldContext, recentDialogue, availableTools);
            using var req = Request(body);
            await req.SendWebRequest();
            // A network error or an HTTP error status throws with the status code and the body
            // text, so callers must catch.
            if (req.result != UnityWebRequest.Result.Success)
                throw new Exception(
                    $"[parse] Anthropic request failed ({req.responseCode}): {req.downloadHandler.text}");
            (int input, int output)? usage = null;
            // The finally copies usage even when ExtractCommands throws; a malformed body leaves
            // it null, but a failure in ParsedCommand.From comes after usage was read, so those
            // counts are still recorded.
            try { return ExtractCommands(req.downloadHandler.text, req.responseCode, _vocabulary,
                                         availableTools, out usage); }
            finally { LastUsage = usage; }
        }

        // Pure response-side parse: pull usage then every tool_use block (Haiku can emit several).
        internal static List<ParsedCommand> ExtractCommands(string responseBody, long responseCode,
            ICommandVocabulary vocabulary, IReadOnlyCollection<string> availableTools, out (int input, int output)? usage)
        {
            // Depends only on its arguments, so a raw response string can be parsed without
            // sending any request.
            if (vocabulary == null) throw new ArgumentNullException(nameof(vocabulary));
            JObject response;
            // A non-JSON body is rethrown with the status code, and the JsonException is kept as
            // the inner exception.
            try { response = JObject.Parse(responseBody); }
            catch (JsonException e)
            {
                throw new Exception(
                    $"[parse] Anthropic response malformed ({responseCode}).", e);
            }

            var tin = (int?)response["usage"]?["input_tokens"];
            var tout = (int?)response["usage"]?["output_tokens"];
            // Usage is set only when both counts are present; {"usage":{"input_tokens":120}} gives
            // null, not (120, 0), because the cast of a missing token yields null.
            usage = (tin.HasValue && tout.HasValue) ? (tin.Value, tout.Value) : ((int, int)?)null;

            var commands = new List<ParsedCommand>();
            // A missing or non-array content field yields an empty list rather than an error.
            foreach (var block in (response["content"] as JArray) ?? new JArray())
            {
                // Text blocks and other non-tool_use blocks are skipped, and commands keep the
                // order in which the model returned them.
                if (!(block is JObject b) || (string)b["type"] != "tool_use") continue;
                string name = (string)b["name"];
                // With CommandVocabularyBase, a null availableTools accepts any name, and
                // otherwise the match is ordinal, so "Jump" does not match "jump".
                if (!vocabulary.IsToolAvailable(name, availableTools))
                {
                    Debug.LogWarning(DevLoopTags.Message(
                        "[parse]", $"Anthropic returned unavailable tool '{name}'; ignoring it."));
                    continue;
                }
                // From throws on a block with no name or a non-object input, which aborts the
                // whole parse instead of skipping that block.
                commands.Add(ParsedCommand.From(b));
            }
            return commands;
        }

        // ---- request wire ---------------------------------------------------
        internal JObject BuildRequest(string utterance, string worldContext,
            IReadOnlyList<string> recentDialogue, IReadOnlyCollection<string> availableTools) =>
            new JObject
            {
                ["model"] = Model,
                ["max_tokens"] = MaxTokens,
                ["system"] = _vocabulary.SystemPrompt(),
                ["tools"] = _vocabulary.ToolDefinitions(availableTools),
                ["tool_choice"] = new JObject { ["type"] = "auto" },   // several commands from compound lines
                ["messages"] = new JArray(new JObject
                {
                    ["role"] = "user",
                    ["content"] = CommandUserMessage.BuildUserMessage(
                        _vocabulary, utterance, worldContext, recentDialogue)
                }),
            };

        UnityWebRequest Request(JObject body)
        {
            // The caller owns the returned request and disposes it.
            // ANTHROPIC_BASE_URL, when set, replaces the service's scheme and host (a local stand-in).
            string endpoint = EnvApiKey.Resolve("ANTHROPIC_BASE_URL") is string baseUrl ? baseUrl.TrimEnd('/') + "/v1/messages" : Endpoint;
            // The body is sent as compact UTF-8 JSON; after the 30-second timeout the result is
            // not Success, so ParseAsync throws.
            var req = new UnityWebRequest(endpoint, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Formatting.None))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30
            };
            req.SetRequestHeader("content-type", "application/json");
            // A null key is sent as an empty header value.
            req.SetRequestHeader("x-api-key", _apiKey ?? "");
            req.SetRequestHeader("anthropic-version", ApiVersion);
            return req;
        }
    }

    /// <summary>
    /// One tool call from the model: the command name plus its argument object.
    /// </summary>
    public sealed class ParsedCommand
    {
        // Tool name as returned by the model.
        public string Name;
        /// <summary>
        /// Construction always sets this to an object, using an empty one when no arguments were
        /// given.
        /// </summary>
        public JObject Args;

        ParsedCommand(string name, JObject args)
        {
            Name = name;
            Args = args ?? new JObject();
        }

        public static ParsedCommand From(JObject toolUseBlock)
        {
            if (toolUseBlock == null) throw new ArgumentNullException(nameof(toolUseBlock));
            string name = (string)toolUseBlock["name"];
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("The tool-use block has no command name.", nameof(toolUseBlock));
            // "input" is preferred and "args" is read only when the "input" key is absent; when
            // both are absent, Args becomes an empty object.
            var input = toolUseBlock["input"] ?? toolUseBlock["args"];
            if (input != null && input.Type != JTokenType.Null && !(input is JObject))
                throw new ArgumentException("The tool-use input must be a JSON object.", nameof(toolUseBlock));
            // The clone keeps the command from sharing tokens with the response tree.
            return new ParsedCommand(name, (JObject)input?.DeepClone());
        }

        public static ParsedCommand Create(string name, JObject args = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A command name is required.", nameof(name));
            // Cloning means later edits to the caller's args object do not change the command.
            return new ParsedCommand(name, (JObject)args?.DeepClone());
        }

        /// <summary>
        /// Produces text such as jump({"height":2}).
        /// </summary>
        public override string ToString() => $"{Name}({Args.ToString(Formatting.None)})";
    }
}
