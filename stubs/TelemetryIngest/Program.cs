// Stand-in for the telemetry ingest service (the real one cannot be had here): POST /v1/batches over HTTPS on
// 127.0.0.1, checking the X-Lanmera-Ingest-Token header, reading the gzip NDJSON body and keeping each batch it accepts
// as <batch id>.ndjson in a folder. Settings (environment): LANMERA_INGEST_PORT (8443), LANMERA_INGEST_CERT and
// LANMERA_INGEST_KEY (PEM files), LANMERA_INGEST_TOKEN, LANMERA_INGEST_DIR (ingest-batches), and LANMERA_INGEST_STATUS,
// a status code to answer every authorised request with instead (to drive the client's 4xx and 5xx paths).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

string Setting(string name, string fallback = null) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
string token = Setting("LANMERA_INGEST_TOKEN") ?? throw new InvalidOperationException("LANMERA_INGEST_TOKEN is not set.");
string folder = Directory.CreateDirectory(Setting("LANMERA_INGEST_DIR", "ingest-batches")).FullName;
int? forcedStatus = int.TryParse(Setting("LANMERA_INGEST_STATUS"), out int status) ? status : null;
var certificate = X509Certificate2.CreateFromPemFile(Setting("LANMERA_INGEST_CERT"), Setting("LANMERA_INGEST_KEY"));

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(Setting("LANMERA_INGEST_PORT", "8443")),
    listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/v1/batches", async (HttpRequest request) =>
{
    if (request.Headers["X-Lanmera-Ingest-Token"] != token) return Reply(401, "unauthorized");
    if (forcedStatus is int forced) return Reply(forced, "forced");
    string batchId = request.Headers["X-Lanmera-Batch-Id"];
    if (string.IsNullOrWhiteSpace(batchId) || batchId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return Reply(400, "bad_batch_id");
    string body;
    try
    {
        using var gzip = new GZipStream(request.Body, CompressionMode.Decompress);
        body = await new StreamReader(gzip).ReadToEndAsync();
    }
    catch (InvalidDataException) { return Reply(400, "bad_gzip"); }
    var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    try { foreach (string line in lines) if (JsonDocument.Parse(line).RootElement.ValueKind != JsonValueKind.Object) return Reply(400, "bad_event"); }
    catch (JsonException) { return Reply(400, "bad_event"); }
    await File.WriteAllTextAsync(Path.Combine(folder, batchId + ".ndjson"), body);
    Console.WriteLine($"[ingest] accepted batch {batchId}: {lines.Length} events");
    return Results.Json(new { accepted = lines.Length }, statusCode: 202);
});

Console.WriteLine($"[ingest] listening on https://127.0.0.1:{Setting("LANMERA_INGEST_PORT", "8443")}/v1/batches");
app.Run();

static IResult Reply(int code, string error)
{
    Console.WriteLine($"[ingest] answered {code} {error}");
    return Results.Json(new { error }, statusCode: code);
}
