// Stand-in for the language model APIs the game calls (the real ones cannot be had here): plain HTTP on 127.0.0.1.
//   POST /v1/messages (Anthropic messages; headers x-api-key and anthropic-version) -> 200 {content [tool_use {id, name,
//        input} | text {text}], stop_reason, usage {input_tokens, output_tokens}}; 401 without a key, 400 without the
//        version header or a JSON body.
//   POST /v1beta/models/{model}:generateContent?key=KEY (Gemini; or the x-goog-api-key header) -> 200 {candidates
//        [{content {parts [functionCall {name, args} | text]}}], usageMetadata {promptTokenCount, candidatesTokenCount,
//        totalTokenCount}}; 403 without a key, 400 without a JSON body.
// With tools (the command parsers' requests) it takes the chief's utterance, the quoted text the last user turn ends with,
// splits it into orders at "and", "then" and punctuation, and for each order picks the offered tool whose name words,
// description words and enum values best match the order's words, filling its required arguments from the schema: the
// enum values said (all of them for an array; none said: the value the description quotes such as 'tribe', else the
// first), for a string array without enum the member names the request itself spells as names (none: the description's
// quoted value), for a plain string a phrase of the order. A question goes to converse; an order nothing matches, or
// one missing a needed value, to clarify. Without tools (a character's dialogue line) it answers as the persona the
// system instruction names ("You are NAME"), with the "Status:" dispatch report of the user text, else the situation
// fact sharing most words with the moment (the user text's first line), within the instruction's word cap; with an
// acknowledgement already given and no report, the instruction's nothing sentinel. Usage counts are text lengths / 4.
// Settings (environment): LANMERA_LLM_PORT (8092).
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Setting(string name, string fallback = null) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
string port = Setting("LANMERA_LLM_PORT", "8092");

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(port)));
var app = builder.Build();

app.MapPost("/v1/messages", async (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Headers["x-api-key"])) return Fail(401, "authentication_error", "x-api-key header is required");
    if (string.IsNullOrEmpty(request.Headers["anthropic-version"])) return Fail(400, "invalid_request_error", "anthropic-version header is required");
    string raw = await new StreamReader(request.Body).ReadToEndAsync();
    if (Model.Object(raw) is not JsonObject body) return Fail(400, "invalid_request_error", "body is not a JSON object");
    var tools = (body["tools"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Select(t => new Tool(Model.Str(t["name"]), Model.Str(t["description"]) ?? "", t["input_schema"] as JsonObject)).ToList();
    var user = (body["messages"] as JsonArray)?.LastOrDefault(m => Model.Str(m?["role"]) == "user")?["content"];
    var (calls, text) = Model.Answer("anthropic", Model.Str(body["model"]), Model.Text(body["system"]), Model.Text(user), tools,
        (int?)body["max_tokens"]);
    var content = new JsonArray();
    if (calls.Count == 0) content.Add(new JsonObject { ["type"] = "text", ["text"] = text });
    foreach (var call in calls)
        content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = call.Name, ["input"] = call.Args });
    var reply = new JsonObject
    {
        ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = Model.Str(body["model"]),
        ["content"] = content, ["stop_reason"] = calls.Count > 0 ? "tool_use" : "end_turn", ["stop_sequence"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = Model.Tokens(raw), ["output_tokens"] = Model.Tokens(content.ToJsonString()) },
    };
    return Results.Text(reply.ToJsonString(), "application/json");
});

app.MapPost("/v1beta/models/{model}:generateContent", async (HttpRequest request, string model) =>
{
    if (string.IsNullOrEmpty(request.Query["key"]) && string.IsNullOrEmpty(request.Headers["x-goog-api-key"]))
        return Fail(403, "PERMISSION_DENIED", "an API key (key parameter or x-goog-api-key header) is required");
    string raw = await new StreamReader(request.Body).ReadToEndAsync();
    if (Model.Object(raw) is not JsonObject body) return Fail(400, "INVALID_ARGUMENT", "body is not a JSON object");
    var tools = (body["tools"] as JsonArray ?? new JsonArray()).SelectMany(t => t?["functionDeclarations"] as JsonArray ?? new JsonArray())
        .OfType<JsonObject>().Select(d => new Tool(Model.Str(d["name"]), Model.Str(d["description"]) ?? "", d["parameters"] as JsonObject)).ToList();
    var user = (body["contents"] as JsonArray)?.LastOrDefault(c => Model.Str(c?["role"]) is null or "user")?["parts"];
    var (calls, text) = Model.Answer("gemini", model, Model.Text(body["systemInstruction"]?["parts"]), Model.Text(user), tools,
        (int?)body["generationConfig"]?["maxOutputTokens"]);
    var parts = new JsonArray();
    if (calls.Count == 0) parts.Add(new JsonObject { ["text"] = text });
    foreach (var call in calls) parts.Add(new JsonObject { ["functionCall"] = new JsonObject { ["name"] = call.Name, ["args"] = call.Args } });
    int input = Model.Tokens(raw), output = Model.Tokens(parts.ToJsonString());
    var reply = new JsonObject
    {
        ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = parts }, ["finishReason"] = "STOP", ["index"] = 0 }),
        ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = input, ["candidatesTokenCount"] = output, ["totalTokenCount"] = input + output },
        ["modelVersion"] = model,
    };
    return Results.Text(reply.ToJsonString(), "application/json");
});

Console.WriteLine($"[llm] listening on http://127.0.0.1:{port} (/v1/messages, /v1beta/models/{{model}}:generateContent)");
app.Run();

static IResult Fail(int code, string kind, string message)
{
    Console.WriteLine($"[llm] answered {code} {kind}: {message}");
    var error = new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["code"] = code, ["type"] = kind, ["status"] = kind, ["message"] = message } };
    return Results.Text(error.ToJsonString(), "application/json", statusCode: code);
}

record Tool(string Name, string Description, JsonObject Schema);
record Call(string Name, JsonObject Args);

static class Model
{
    static readonly string[] Questions = { "what", "how", "why", "where", "when", "who", "whose", "which" };
    static readonly HashSet<string> Filler = new() { "the", "and", "you", "are", "what", "how", "why", "where", "when", "who", "which", "doe", "did", "can", "could", "should", "would", "there", "this", "that", "with", "for", "not", "now", "our", "your" };

    public static JsonObject Object(string raw) { try { return JsonNode.Parse(raw) as JsonObject; } catch (Exception) { return null; } }
    public static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string s) ? s : null;
    public static int Tokens(string text) => Math.Max(1, (text.Length + 3) / 4);

    /// <summary>A string, or the texts of an array of parts/blocks ({text}) joined by new lines.</summary>
    public static string Text(JsonNode node) => node is JsonArray array
        ? string.Join("\n", array.Select(part => Str(part) ?? Str(part?["text"])).Where(t => t != null))
        : Str(node) ?? "";

    public static (List<Call>, string) Answer(string api, string model, string system, string user, List<Tool> tools, int? maxTokens)
    {
        if (tools.Count == 0)
        {
            string line = Dialogue(system, user, maxTokens);
            Console.WriteLine($"[llm] {api} {model} dialogue -> \"{line}\"");
            return (new List<Call>(), line);
        }
        // The parser's user turn ends with the chief's words in quotes; what comes before is the situation.
        var quoted = Regex.Match(user, "\"([^\\n]*)\"\\s*$");
        string utterance = quoted.Success ? quoted.Groups[1].Value : user.Split('\n')[^1];
        string context = quoted.Success ? user[..quoted.Index] : "";
        var calls = Parse(utterance, Names(system + "\n" + context, system + "\n" + context + "\n" + string.Join("\n", tools.Select(t => t.Description))), tools);
        Console.WriteLine($"[llm] {api} {model} parse \"{utterance}\" -> " + (calls.Count == 0 ? "no tool" : string.Join("; ", calls.Select(c => $"{c.Name}({c.Args.ToJsonString()})"))));
        return (calls, "");
    }

    static List<Call> Parse(string utterance, Dictionary<string, string> names, List<Tool> tools)
    {
        var calls = new List<Call>();
        if (!Regex.IsMatch(utterance, @"\p{L}")) return calls;   // noise: no tool
        Tool converse = tools.Find(t => t.Name == "converse"), clarify = tools.Find(t => t.Name == "clarify");
        bool question = utterance.TrimEnd().EndsWith('?') || Questions.Contains(Regex.Match(utterance.ToLowerInvariant(), @"\p{L}+").Value);
        if (question && converse != null && Fill(converse, utterance, names, out _) is JsonObject topic) return new List<Call> { new(converse.Name, topic) };

        // A description word counts 1 and an enum value said counts 2, each divided by the number of offered tools that
        // have it, so words and values common to many tools (member names, "tribe") weigh little.
        var descriptions = tools.ToDictionary(t => t, t => Stems(t.Description).Where(w => w.Length >= 3).ToHashSet());
        double Score(Tool tool, string order)
        {
            var words = Stems(order);
            var nameWords = Stems(tool.Name.Replace('_', ' '));
            double score = 3.0 * nameWords.Count(words.Contains) / Math.Max(1, nameWords.Count);
            foreach (var word in words.Distinct().Where(descriptions[tool].Contains))
                score += 1.0 / descriptions.Values.Count(d => d.Contains(word));
            foreach (var value in EnumValues(tool.Schema).Distinct().Where(v => Find(words, v) >= 0))
                score += 2.0 / tools.Count(t => EnumValues(t.Schema).Contains(value));
            return score;
        }

        var orders = new List<(string text, Tool tool)>();
        string pending = "";
        foreach (string part in Regex.Split(utterance, @"\s*(?:[,;.!]+|\band then\b|\band\b|\bthen\b)\s*", RegexOptions.IgnoreCase))
        {
            // A part naming no order (e.g. "Mel" in "Mel and Bork gather wood") joins the next one.
            string text = (pending + " " + part).Trim();
            if (text.Length == 0) continue;
            var best = tools.Where(t => Fill(t, text, names, out _) != null).Select(t => (tool: t, score: Score(t, text))).OrderByDescending(s => s.score).FirstOrDefault();
            if (best.tool == null || best.score < 2) { pending = text; continue; }
            orders.Add((text, best.tool));
            pending = "";
        }
        if (pending.Length > 0 && orders.Count > 0) orders[^1] = (orders[^1].text + " " + pending, orders[^1].tool);
        if (orders.Count == 0)
        {
            if (clarify != null && Fill(clarify, utterance, names, out _) is JsonObject ask) calls.Add(new(clarify.Name, ask));
            return calls;
        }
        foreach (var (text, tool) in orders)
        {
            var args = Fill(tool, text, names, out string missing);
            if (missing == null) calls.Add(new(tool.Name, args));
            else if (clarify != null && Fill(clarify, text + ": " + missing, names, out _) is JsonObject ask) calls.Add(new(clarify.Name, ask));
        }
        return calls;
    }

    /// <summary>
    /// The tool's arguments for this order: null when a required property is of a kind that cannot be taken from speech;
    /// missing names the values a required property needs when the order gives none.
    /// </summary>
    static JsonObject Fill(Tool tool, string order, Dictionary<string, string> names, out string missing)
    {
        missing = null;
        var args = new JsonObject();
        var required = (tool.Schema?["required"] as JsonArray ?? new JsonArray()).Select(Str).ToHashSet();
        var words = Stems(order);
        foreach (var (key, property) in tool.Schema?["properties"] as JsonObject ?? new JsonObject())
        {
            string type = Str(property?["type"])?.ToLowerInvariant();
            bool array = type == "array", needed = required.Contains(key);
            var options = (property?["enum"] ?? property?["items"]?["enum"]) as JsonArray;
            string description = Str(property?["description"]) ?? "";
            string quoted = Regex.Match(description, "'([^']+)'").Groups[1].Value;
            if (options != null)
            {
                var values = options.Select(Str).Where(v => v != null).ToList();
                var said = values.Where(v => Find(words, v) >= 0).OrderBy(v => Find(words, v)).ToList();
                if (said.Count == 0 && needed)
                {
                    string fallback = values.Contains(quoted) ? quoted : values.Contains("tribe") ? "tribe" : null;
                    if (fallback != null) said.Add(fallback);
                    else if (array || values.Count == 1) said.AddRange(values.Take(1));
                    else { missing = string.Join(" or ", values); continue; }
                }
                if (said.Count > 0) args[key] = array ? new JsonArray(said.Select(v => (JsonNode)v).ToArray()) : said[0];
            }
            else if (array && Str(property?["items"]?["type"])?.ToLowerInvariant() == "string")
            {
                var said = Regex.Matches(order, @"[\p{L}\p{N}'-]+").Select(m => names.GetValueOrDefault(m.Value)).Where(n => n != null).Distinct().ToList();
                if (said.Count == 0 && needed && quoted.Length > 0) said.Add(quoted);
                if (said.Count > 0) args[key] = new JsonArray(said.Select(v => (JsonNode)v).ToArray());
                else if (needed) missing = key;
            }
            else if (type == "string") { if (needed) args[key] = Phrase(order, (key + " " + description).Contains("question", StringComparison.OrdinalIgnoreCase)); }
            else if (type is "number" or "integer")
            {
                var number = Regex.Match(order, @"-?\d+(\.\d+)?");
                if (number.Success) args[key] = double.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture);
                else if (needed) missing = key;
            }
            else if (needed) return null;
        }
        return args;
    }

    static string Phrase(string text, bool asQuestion)
    {
        string phrase = string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(12));
        if (asQuestion) phrase = phrase.TrimEnd('.', '!', '?', ' ') + "?";
        return phrase.Length > 0 ? char.ToUpperInvariant(phrase[0]) + phrase[1..] : phrase;
    }

    /// <summary>
    /// Names the request spells as names: capitalised words inside a sentence (not after . ! ? : or a line start) that
    /// the request never writes in lower case; keyed case-insensitively, valued with the request's spelling.
    /// </summary>
    static Dictionary<string, string> Names(string source, string all)
    {
        var lower = Regex.Matches(all, @"\b\p{Ll}\p{L}*").Select(m => m.Value).ToHashSet();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(source, @"(?<=[\p{L}\p{N},;)][ \t]+|;)\p{Lu}\p{Ll}+\b"))
            if (!lower.Contains(m.Value.ToLowerInvariant())) names.TryAdd(m.Value, m.Value);
        return names;
    }

    static IEnumerable<string> EnumValues(JsonObject schema) =>
        (schema?["properties"] as JsonObject ?? new JsonObject()).SelectMany(p => ((p.Value?["enum"] ?? p.Value?["items"]?["enum"]) as JsonArray ?? new JsonArray()).Select(Str)).Where(v => v != null);

    /// <summary>Where a (possibly hyphenated, several-word) value stands in the stemmed words, or -1.</summary>
    static int Find(List<string> words, string value)
    {
        var target = Stems(value.Replace('-', ' ').Replace('_', ' '));
        if (target.Count == 0) return -1;
        for (int i = 0; i + target.Count <= words.Count; i++)
            if (target.Select((w, j) => words[i + j] == w).All(x => x)) return i;
        return -1;
    }

    static List<string> Stems(string text) => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}']+").Select(m => Stem(m.Value)).ToList();

    static string Stem(string word) =>
        word.EndsWith("ies") && word.Length > 4 ? word[..^3] + "y" :
        word.EndsWith("ing") && word.Length > 5 ? word[..^3] :
        word.EndsWith('s') && !word.EndsWith("ss") && word.Length > 3 ? word[..^1] : word;

    /// <summary>A character's line made from the request: persona, dispatch report or matching situation fact, word cap.</summary>
    static string Dialogue(string system, string user, int? maxTokens)
    {
        string name = Regex.Match(system, @"\bYou are (\p{Lu}[\p{L}-]*)").Groups[1].Value;
        int cap = int.TryParse(Regex.Match(system, @"at most (\d+) words").Groups[1].Value, out int words) ? words : 20;
        if (maxTokens is int tokens && tokens < cap) cap = Math.Max(1, tokens);
        string address = Regex.Match(system, @"address term '([^']+)'").Groups[1].Value;
        string sentinel = Regex.Match(system, @"reply exactly (\S+) if there is none").Groups[1].Value;

        var lines = user.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        bool Situation(string l) => l.StartsWith("Executing:", StringComparison.OrdinalIgnoreCase) || l.StartsWith("Status:", StringComparison.OrdinalIgnoreCase);
        string status = lines.FirstOrDefault(l => l.StartsWith("Status:", StringComparison.OrdinalIgnoreCase))?[7..].Trim();
        int momentAt = lines.FindIndex(l => !Situation(l) && Unlabel(l).Length > 0);
        string moment = momentAt >= 0 ? Unlabel(lines[momentAt]) : "";
        if (status == null && sentinel.Length > 0 && lines.Any(l => l.Contains("acknowledg", StringComparison.OrdinalIgnoreCase))) return sentinel;

        string fact = status;
        if (fact == null)
        {
            // Situation facts before the recent dialogue (already spoken), scored by the moment's words they share.
            int dialogue = lines.FindIndex(l => l.Contains("DIALOGUE", StringComparison.Ordinal));
            var asked = Stems(moment).Where(w => w.Length >= 3 && !Filler.Contains(w)).ToHashSet();
            fact = lines.Where((l, i) => i != momentAt && !l.StartsWith("Executing:", StringComparison.OrdinalIgnoreCase) && (dialogue < 0 || i < dialogue))
                .SelectMany(l => Regex.Split(l, @";\s*|(?<=\.)\s+"))
                .Select(f => (f, score: Stems(f).Distinct().Count(asked.Contains))).Where(s => s.score > 0)
                .OrderByDescending(s => s.score).Select(s => s.f).FirstOrDefault();
            if (fact != null) fact = Regex.Replace(Regex.Replace(fact, @"@\([^)]*\)", ""), @"(\w)=", "$1 ").Trim();
        }
        string sentence = fact != null ? (name.Length > 0 ? $"{name} see {fact}" : fact)
            : name.Length > 0 ? $"{name} not know {moment}" : moment;
        var said = sentence.TrimEnd('.', '!', '?', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        bool addressed = address.Length > 0 && said.Count < cap;
        said = said.Take(addressed ? cap - 1 : cap).ToList();
        return string.Join(" ", said) + (addressed ? $", {address}." : ".");
    }

    static string Unlabel(string line) => Regex.Replace(line, @"^[\p{L} ]{1,30}:\s*", "").Trim('"', ' ');
}
