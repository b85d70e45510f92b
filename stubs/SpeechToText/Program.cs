// Stand-in for the speech-to-text services the game calls (the real ones cannot be reached here), plain HTTP and
// WebSocket on 127.0.0.1: POST /openai/v1/audio/transcriptions (Groq's Whisper) and POST /v1/audio/transcriptions
// (OpenAI), multipart WAV in and {"text"} out; and GET /v1/realtime?intent=transcription, the OpenAI realtime
// transcription events (session.update, input_audio_buffer.append/commit/clear in; session.updated,
// input_audio_buffer.committed, conversation.item.input_audio_transcription.delta/completed/failed and error out). Each
// request needs a non-blank bearer key. The audio goes through sox to 16 kHz mono 16-bit and then to Debian's
// pocketsphinx_continuous with a JSGF grammar accepting any sequence of the request's prompt (and keywords[]) words that
// the pocketsphinx dictionary holds; the text is what it recognised, empty when nothing. Settings (environment):
// LANMERA_STT_PORT (8095), LANMERA_STT_POCKETSPHINX (/usr/bin/pocketsphinx_continuous), LANMERA_STT_SOX (/usr/bin/sox),
// LANMERA_STT_HMM (/usr/share/pocketsphinx/model/en-us/en-us), LANMERA_STT_DICT
// (/usr/share/pocketsphinx/model/en-us/cmudict-en-us.dict).
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
string port = Setting("LANMERA_STT_PORT", "8095");
string pocketsphinx = Setting("LANMERA_STT_POCKETSPHINX", "/usr/bin/pocketsphinx_continuous");
string sox = Setting("LANMERA_STT_SOX", "/usr/bin/sox");
string hmm = Setting("LANMERA_STT_HMM", "/usr/share/pocketsphinx/model/en-us/en-us");
string dictPath = Setting("LANMERA_STT_DICT", "/usr/share/pocketsphinx/model/en-us/cmudict-en-us.dict");
// The dictionary's headwords, without the "(2)" marks of alternate pronunciations.
var dictionary = File.ReadLines(dictPath).Select(line => line.Split(' ', 2)[0].Split('(')[0]).ToHashSet();

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(port)));
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/openai/v1/audio/transcriptions", (HttpRequest request) => Transcribe(request, "groq"));
app.MapPost("/v1/audio/transcriptions", (HttpRequest request) => Transcribe(request, "openai"));
app.Map("/v1/realtime", async (HttpContext context) =>
{
    if (!HasKey(context.Request)) { await Reply(401, "missing bearer key").ExecuteAsync(context); return; }
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["intent"] != "transcription")
    {
        await Reply(400, "expected a WebSocket request with intent=transcription").ExecuteAsync(context);
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await Realtime(socket);
});

Console.WriteLine($"[stt] listening on http://127.0.0.1:{port} (dictionary {dictionary.Count} words)");
app.Run();

async Task<IResult> Transcribe(HttpRequest request, string service)
{
    if (!HasKey(request)) return Reply(401, "missing bearer key");
    if (!request.HasFormContentType) return Reply(400, "expected multipart/form-data");
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null || file.Length == 0) return Reply(400, "file is required");
    if (string.IsNullOrWhiteSpace(form["model"])) return Reply(400, "model is required");
    if (form["response_format"] is { Count: > 0 } format && format != "json") return Reply(400, "only response_format json is served");
    using var audio = new MemoryStream();
    await file.CopyToAsync(audio);
    string vocabulary = form["prompt"] + " " + string.Join(" ", form["keywords[]"].ToArray());
    Console.WriteLine($"[stt] {service} {form["model"]}: {audio.Length} bytes of {file.FileName}, language {form["language"]}{form["languages[]"]}");
    string text = await Recognise(audio.ToArray(), null, vocabulary);
    if (text == null) return Reply(400, "could not read the audio file");
    return Results.Json(new { text });
}

async Task Realtime(WebSocket socket)
{
    int rate = 24000, items = 0;
    string prompt = "";
    var pcm = new MemoryStream();
    Console.WriteLine("[stt] realtime session opened");
    while (await ReceiveEvent(socket) is JsonObject message)
    {
        string type = (string)message["type"];
        switch (type)
        {
            case "session.update":
                var input = message["session"]?["audio"]?["input"];
                if (input?["format"]?["type"] is JsonNode formatType && (string)formatType != "audio/pcm")
                {
                    await SendError(socket, "only audio/pcm input is served");
                    break;
                }
                rate = (int?)input?["format"]?["rate"] ?? rate;
                prompt = (string)input?["transcription"]?["prompt"] ?? "";
                Console.WriteLine($"[stt] realtime session.update: {rate} Hz, model {input?["transcription"]?["model"]}, prompt \"{prompt}\"");
                await Send(socket, new JsonObject { ["type"] = "session.updated", ["session"] = message["session"]?.DeepClone() });
                break;
            case "input_audio_buffer.append":
                try { pcm.Write(Convert.FromBase64String((string)message["audio"] ?? "")); }
                catch (FormatException) { await SendError(socket, "audio is not base64"); }
                break;
            case "input_audio_buffer.clear":
                pcm.SetLength(0);
                break;
            case "input_audio_buffer.commit":
                if (pcm.Length == 0) { await SendError(socket, "the input audio buffer is empty"); break; }
                string itemId = $"item_{++items}";
                byte[] audio = pcm.ToArray();
                pcm.SetLength(0);
                Console.WriteLine($"[stt] realtime commit {itemId}: {audio.Length} bytes at {rate} Hz");
                await Send(socket, new JsonObject { ["type"] = "input_audio_buffer.committed", ["item_id"] = itemId });
                string text = await Recognise(audio, rate, prompt);
                if (text == null)
                {
                    await Send(socket, new JsonObject
                    {
                        ["type"] = "conversation.item.input_audio_transcription.failed", ["item_id"] = itemId,
                        ["error"] = new JsonObject { ["message"] = "could not read the audio" },
                    });
                    break;
                }
                if (text.Length > 0)
                    await Send(socket, new JsonObject { ["type"] = "conversation.item.input_audio_transcription.delta", ["item_id"] = itemId, ["delta"] = text });
                await Send(socket, new JsonObject { ["type"] = "conversation.item.input_audio_transcription.completed", ["item_id"] = itemId, ["transcript"] = text });
                break;
            default:
                await SendError(socket, $"unsupported event type {type}");
                break;
        }
    }
    Console.WriteLine("[stt] realtime session closed");
}

// WAV bytes when rawRate is null, else little-endian 16-bit mono PCM at rawRate. Null when sox cannot read the audio.
async Task<string> Recognise(byte[] audio, int? rawRate, string vocabulary)
{
    // First spelling seen in the request for each dictionary word, so names come back as the game spells them.
    var words = new Dictionary<string, string>();
    foreach (Match match in Regex.Matches(vocabulary ?? "", @"[A-Za-z]+(?:'[A-Za-z]+)*"))
        if (dictionary.Contains(match.Value.ToLowerInvariant())) words.TryAdd(match.Value.ToLowerInvariant(), match.Value);
    var folder = Directory.CreateTempSubdirectory("lanmera-stt-");
    try
    {
        string source = Path.Combine(folder.FullName, rawRate == null ? "in.wav" : "in.raw");
        string wav = Path.Combine(folder.FullName, "16k.wav");
        await File.WriteAllBytesAsync(source, audio);
        var soxArgs = rawRate is int rate ? new List<string> { "-D", "-t", "raw", "-r", rate.ToString(), "-e", "signed-integer", "-b", "16", "-c", "1", "-L" } : new List<string> { "-D" };
        soxArgs.AddRange([source, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", wav]);
        var (soxExit, _, soxError) = await Run(sox, soxArgs);
        if (soxExit != 0)
        {
            Console.WriteLine($"[stt] sox failed: {soxError.Trim()}");
            return null;
        }
        if (words.Count == 0)
        {
            Console.WriteLine("[stt] the prompt held no dictionary words: recognised \"\"");
            return "";
        }
        string grammar = Path.Combine(folder.FullName, "prompt.gram");
        await File.WriteAllTextAsync(grammar, $"#JSGF V1.0;\ngrammar prompt;\npublic <utterance> = ( {string.Join(" | ", words.Keys)} )+ ;\n");
        var (exit, output, error) = await Run(pocketsphinx, ["-infile", wav, "-hmm", hmm, "-dict", dictPath, "-jsgf", grammar, "-logfn", "/dev/null"]);
        if (exit != 0) throw new InvalidOperationException($"pocketsphinx exited {exit}: {error.Trim()}");
        string text = string.Join(" ", output.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(w => words.GetValueOrDefault(w, w)));
        Console.WriteLine($"[stt] grammar of {words.Count} words: recognised \"{text}\"");
        return text;
    }
    finally { folder.Delete(true); }
}

static async Task<(int Exit, string Output, string Error)> Run(string program, List<string> arguments)
{
    var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
    arguments.ForEach(start.ArgumentList.Add);
    using var process = Process.Start(start);
    var output = process.StandardOutput.ReadToEndAsync();
    var error = process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    return (process.ExitCode, await output, await error);
}

static bool HasKey(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") && header[7..].Trim().Length > 0;

static IResult Reply(int code, string message)
{
    Console.WriteLine($"[stt] answered {code} {message}");
    return Results.Json(new { error = new { message } }, statusCode: code);
}

static async Task<JsonObject> ReceiveEvent(WebSocket socket)
{
    var buffer = new byte[16384];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        try { result = await socket.ReceiveAsync(buffer, CancellationToken.None); }
        catch (WebSocketException) { return null; }
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return null;
        }
        message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    try { return JsonNode.Parse(message.ToArray()) as JsonObject ?? new JsonObject(); }
    catch (System.Text.Json.JsonException) { return new JsonObject(); }
}

static Task Send(WebSocket socket, JsonObject message) =>
    socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

static Task SendError(WebSocket socket, string message)
{
    Console.WriteLine($"[stt] realtime error: {message}");
    return Send(socket, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["message"] = message } });
}
