// Stand-in for the speech-to-text services the game calls (the real ones cannot be reached here), plain HTTP and
// WebSocket on 127.0.0.1: POST /openai/v1/audio/transcriptions (Groq's Whisper) and POST /v1/audio/transcriptions
// (OpenAI), multipart WAV in and {"text"} out; POST /v1/listen?model=&language=&keywords= (Deepgram's pre-recorded
// transcription; header Authorization: Token KEY), the audio as the body and {metadata, results {channels
// [{alternatives [{transcript, confidence}]}]}} out; and GET /v1/realtime?intent=transcription, the OpenAI realtime
// transcription events (session.update, input_audio_buffer.append/commit/clear in; session.updated,
// input_audio_buffer.committed, conversation.item.input_audio_transcription.delta/completed/failed and error out). Each
// request needs a non-blank key. The audio goes to the recogniser (Recogniser.cs) over the request's prompt, keywords[]
// or keywords words; the text is what it recognised, empty when nothing. Settings (environment): LANMERA_STT_PORT
// (8095) and the recogniser's.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
string port = Setting("LANMERA_STT_PORT", "8095");

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(port)));
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/openai/v1/audio/transcriptions", (HttpRequest request) => Transcribe(request, "groq"));
app.MapPost("/v1/audio/transcriptions", (HttpRequest request) => Transcribe(request, "openai"));
app.MapPost("/v1/listen", async (HttpRequest request) =>
{
    // Any non-blank key passes, here and in HasKey, whereas the real services reject keys they did
    // not issue.
    if (!(request.Headers.Authorization.ToString() is { } header && header.StartsWith("Token ") && header[6..].Trim().Length > 0))
        return Reply(401, "missing Token key");
    if (string.IsNullOrWhiteSpace(request.Query["model"])) return Reply(400, "model is required");
    using var audio = new MemoryStream();
    await request.Body.CopyToAsync(audio);
    if (audio.Length == 0) return Reply(400, "the body held no audio");
    // A keyword may carry its boost after a colon.
    string vocabulary = string.Join(" ", request.Query["keywords"].Select(keyword => keyword.Split(':')[0]));
    Console.WriteLine($"[stt] deepgram {request.Query["model"]}: {audio.Length} bytes of {request.ContentType}, language {request.Query["language"]}, keywords \"{vocabulary}\"");
    string text = await Recogniser.Recognise(audio.ToArray(), null, vocabulary);
    if (text == null) return Reply(400, "could not read the audio");
    return Results.Json(new
    {
        metadata = new { request_id = Guid.NewGuid().ToString(), models = new[] { (string)request.Query["model"] }, channels = 1 },
        results = new { channels = new[] { new { alternatives = new[] { new { transcript = text, confidence = text.Length > 0 ? 1.0 : 0.0 } } } } },
    });
});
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

Console.WriteLine($"[stt] listening on http://127.0.0.1:{port} (dictionary {Recogniser.Dictionary.Count} words)");
app.Run();

async Task<IResult> Transcribe(HttpRequest request, string service)
{
    if (!HasKey(request)) return Reply(401, "missing bearer key");
    if (!request.HasFormContentType) return Reply(400, "expected multipart/form-data");
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null || file.Length == 0) return Reply(400, "file is required");
    if (string.IsNullOrWhiteSpace(form["model"])) return Reply(400, "model is required");
    // The real endpoints also serve other formats such as text and verbose_json; here any format
    // but json is refused with 400.
    if (form["response_format"] is { Count: > 0 } format && format != "json") return Reply(400, "only response_format json is served");
    using var audio = new MemoryStream();
    await file.CopyToAsync(audio);
    string vocabulary = form["prompt"] + " " + string.Join(" ", form["keywords[]"].ToArray());
    Console.WriteLine($"[stt] {service} {form["model"]}: {audio.Length} bytes of {file.FileName}, language {form["language"]}{form["languages[]"]}");
    string text = await Recogniser.Recognise(audio.ToArray(), null, vocabulary);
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
                // Only audio/pcm is taken, while OpenAI's realtime API also accepts the G.711
                // formats audio/pcmu and audio/pcma.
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
            // Audio is transcribed only on an explicit commit: there is no server voice activity
            // detection that commits by itself, and no speech_started or speech_stopped events,
            // which the real service sends when turn detection is on.
            case "input_audio_buffer.commit":
                if (pcm.Length == 0) { await SendError(socket, "the input audio buffer is empty"); break; }
                string itemId = $"item_{++items}";
                byte[] audio = pcm.ToArray();
                pcm.SetLength(0);
                Console.WriteLine($"[stt] realtime commit {itemId}: {audio.Length} bytes at {rate} Hz");
                await Send(socket, new JsonObject { ["type"] = "input_audio_buffer.committed", ["item_id"] = itemId });
                string text = await Recogniser.Recognise(audio, rate, prompt);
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
