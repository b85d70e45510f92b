// Stand-in for the ElevenLabs text-to-speech and speech-to-text APIs (the real ones cannot be had here): plain HTTP on 127.0.0.1.
//   POST /v1/text-to-speech/{voice_id}?output_format=pcm_16000|pcm_22050|pcm_24000 (header xi-api-key; JSON body {text,
//        model_id, voice_settings}) -> 200 audio/pcm: raw 16-bit little-endian mono PCM at that rate, the text spoken by
//        Debian's espeak-ng (bracketed audio tags such as [sighs] are left out; voice_settings.speed scales its words a
//        minute) and resampled by sox when the rate is not the 22050 Hz espeak-ng makes. 401 without the key header;
//        400 for a body that is not JSON, no text, or another output_format (no mp3 is made); 500 when espeak-ng or sox
//        fails. The voice and model ids are logged, not used: every voice is espeak-ng's default.
//   POST /v1/speech-to-text (header xi-api-key; multipart file, model_id, language_code, keyterms) -> 200 {language_code,
//        text}: ElevenLabs' speech-to-text on the same host, the audio recognised by the speech-to-text stand-in's
//        recogniser (stubs/SpeechToText/Recogniser.cs) over the key terms' words. 401 without the key header; 400 without
//        the file or model_id, or for audio sox cannot read.
// Settings (environment): LANMERA_TTS_PORT (8093) and the recogniser's. Needs the Debian packages espeak-ng, sox and
// pocketsphinx.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Setting(string name, string fallback = null) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
string port = Setting("LANMERA_TTS_PORT", "8093");

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(port)));
var app = builder.Build();

app.MapPost("/v1/text-to-speech/{voiceId}", async (HttpRequest request, string voiceId) =>
{
    if (string.IsNullOrEmpty(request.Headers["xi-api-key"])) return Fail(401, "xi-api-key header is required");
    string format = request.Query["output_format"];
    var rate = Regex.Match(format ?? "", @"^pcm_(16000|22050|24000)$");
    if (!rate.Success) return Fail(400, $"output_format '{format}' is not supported here; ask for pcm_16000, pcm_22050 or pcm_24000");
    JsonObject body;
    try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
    catch (Exception) { body = null; }
    string text = body?["text"] is JsonValue value && value.TryGetValue(out string t) ? t : null;
    if (string.IsNullOrWhiteSpace(text)) return Fail(400, "text is required");
    double speed = body["voice_settings"]?["speed"] is JsonValue s && s.TryGetValue(out double d) && d > 0 ? d : 1.0;
    string spoken = Regex.Replace(text, @"\[[^\]]*\]", " ").Trim();
    if (spoken.Length == 0) return Results.Bytes(Array.Empty<byte>(), "audio/pcm");   // only audio tags: nothing to say
    try
    {
        byte[] wav = await Run("espeak-ng", new[] { "--stdout", "-s", ((int)Math.Round(175 * speed)).ToString(), "--stdin" }, Encoding.UTF8.GetBytes(spoken));
        byte[] pcm = BitConverter.ToInt32(wav, 24).ToString() == rate.Groups[1].Value
            ? DataChunk(wav)
            : await Run("sox", new[] { "-t", "wav", "-", "-t", "raw", "-r", rate.Groups[1].Value, "-e", "signed", "-b", "16", "-c", "1", "-" }, wav);
        Console.WriteLine($"[tts] voice {voiceId} model {body["model_id"]}: \"{text}\" -> {pcm.Length} bytes {format}");
        return Results.Bytes(pcm, "audio/pcm");
    }
    catch (Exception e) { return Fail(500, e.Message); }
});

app.MapPost("/v1/speech-to-text", async (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Headers["xi-api-key"])) return Fail(401, "xi-api-key header is required");
    if (!request.HasFormContentType) return Fail(400, "expected multipart/form-data");
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null || file.Length == 0) return Fail(400, "file is required");
    if (string.IsNullOrWhiteSpace(form["model_id"])) return Fail(400, "model_id is required");
    using var audio = new MemoryStream();
    await file.CopyToAsync(audio);
    string keyterms = string.Join(" ", form["keyterms"].ToArray());
    Console.WriteLine($"[tts] speech-to-text {form["model_id"]}: {audio.Length} bytes of {file.FileName}, language {form["language_code"]}, keyterms \"{keyterms}\"");
    string text = await Recogniser.Recognise(audio.ToArray(), null, keyterms);
    if (text == null) return Fail(400, "could not read the audio file");
    return Results.Json(new { language_code = (string)form["language_code"] ?? "en", text });
});

Console.WriteLine($"[tts] listening on http://127.0.0.1:{port}/v1/text-to-speech/{{voice_id}}");
app.Run();

static IResult Fail(int code, string message)
{
    Console.WriteLine($"[tts] answered {code}: {message}");
    return Results.Json(new { detail = new { status = code, message } }, statusCode: code);
}

// The samples of a WAV file: what follows the "data" chunk header (espeak-ng writing to a pipe leaves its size unset).
static byte[] DataChunk(byte[] wav)
{
    for (int at = 12; at + 8 <= wav.Length; at += 8 + BitConverter.ToInt32(wav, at + 4))
        if (Encoding.ASCII.GetString(wav, at, 4) == "data") return wav[(at + 8)..];
    throw new InvalidDataException("espeak-ng's WAV has no data chunk");
}

static async Task<byte[]> Run(string program, string[] arguments, byte[] input)
{
    var start = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (string argument in arguments) start.ArgumentList.Add(argument);
    using var process = Process.Start(start);
    var output = new MemoryStream();
    var reading = process.StandardOutput.BaseStream.CopyToAsync(output);
    var errors = process.StandardError.ReadToEndAsync();
    await process.StandardInput.BaseStream.WriteAsync(input);
    process.StandardInput.Close();
    await reading;
    await process.WaitForExitAsync();
    if (process.ExitCode != 0) throw new InvalidOperationException($"{program} exited {process.ExitCode}: {(await errors).Trim()}");
    return output.ToArray();
}
