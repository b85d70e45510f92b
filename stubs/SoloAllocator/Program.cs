// Stand-in for the solo allocator service (the real one cannot be had here), which a deployment runs to hand out
// dedicated servers for online single player: plain HTTP on 127.0.0.1, bearer token on every call.
//   POST   /v1/solo-tickets            {protocol_version, build_version} -> 201 {ticket_id, endpoint {address, port},
//                                       admission {join_code}, expires_at_epoch_s} naming the dedicated server below
//   POST   /v1/solo-tickets/{id}/renew -> 200 {expires_at_epoch_s}, 404 once the ticket is released or has lapsed
//   DELETE /v1/solo-tickets/{id}       -> 204, 404 once the ticket is released or has lapsed
// Errors are JSON {error}: 401 unauthorized, 409 protocol_mismatch {expected} (wrong protocol or build version),
// 429 rate_limited and 503 capacity_unavailable {retry_after_seconds}, 404 ticket_not_found, 400 bad_request.
// Settings (environment): LANMERA_ALLOCATOR_PORT (8090), LANMERA_ALLOCATOR_TOKEN (required),
// LANMERA_ALLOCATOR_PROTOCOL_VERSION (13), LANMERA_ALLOCATOR_BUILD_VERSION (unset: any build is accepted),
// LANMERA_ALLOCATOR_SERVER_ADDRESS (127.0.0.1), LANMERA_ALLOCATOR_SERVER_PORT (7777) and LANMERA_ALLOCATOR_JOIN_CODE
// (required) of the dedicated server started for it beforehand, LANMERA_ALLOCATOR_TICKET_SECONDS (90, a ticket's life
// from its issue or last renewal), and LANMERA_ALLOCATOR_STATUS, a status code (e.g. 429 or 503) to answer every
// authorised ticket request with instead, with LANMERA_ALLOCATOR_RETRY_AFTER (10) as its retry_after_seconds.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

string Setting(string name, string fallback = null) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
string token = Setting("LANMERA_ALLOCATOR_TOKEN") ?? throw new InvalidOperationException("LANMERA_ALLOCATOR_TOKEN is not set.");
int protocolVersion = int.Parse(Setting("LANMERA_ALLOCATOR_PROTOCOL_VERSION", "13"));
string buildVersion = Setting("LANMERA_ALLOCATOR_BUILD_VERSION");
string serverAddress = Setting("LANMERA_ALLOCATOR_SERVER_ADDRESS", "127.0.0.1");
ushort serverPort = ushort.Parse(Setting("LANMERA_ALLOCATOR_SERVER_PORT", "7777"));
if (serverPort == 0) throw new InvalidOperationException("LANMERA_ALLOCATOR_SERVER_PORT must be 1-65535.");
string joinCode = Setting("LANMERA_ALLOCATOR_JOIN_CODE") ?? throw new InvalidOperationException("LANMERA_ALLOCATOR_JOIN_CODE is not set.");
int ticketSeconds = int.Parse(Setting("LANMERA_ALLOCATOR_TICKET_SECONDS", "90"));
int? forcedStatus = int.TryParse(Setting("LANMERA_ALLOCATOR_STATUS"), out int status) ? status : null;
int retryAfter = int.Parse(Setting("LANMERA_ALLOCATOR_RETRY_AFTER", "10"));
string port = Setting("LANMERA_ALLOCATOR_PORT", "8090");
var tickets = new Dictionary<string, long>(); // ticket id -> expiry (Unix seconds)

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(port)));
var app = builder.Build();

app.MapPost("/v1/solo-tickets", async (HttpRequest request) =>
{
    if (!Authorised(request)) return Reply(401, new { error = "unauthorized" });
    if (forcedStatus is int forced) return Reply(forced, ErrorFor(forced));
    int requestProtocol;
    string requestBuild;
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        // A missing field reads as 0 or "", as Unity's JsonUtility would leave it.
        requestProtocol = body.RootElement.TryGetProperty("protocol_version", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
        requestBuild = body.RootElement.TryGetProperty("build_version", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : "";
    }
    catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
    {
        return Reply(400, new { error = "bad_request" });
    }
    if (requestProtocol != protocolVersion || (buildVersion != null && requestBuild != buildVersion))
    {
        Console.WriteLine($"[allocator] refused protocol {requestProtocol} build '{requestBuild}'");
        return Reply(409, new { error = "protocol_mismatch", expected = protocolVersion });
    }
    string ticketId = "solo-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
    long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ticketSeconds;
    lock (tickets) { Lapse(); tickets[ticketId] = expires; }
    Console.WriteLine($"[allocator] issued {ticketId} for build '{requestBuild}': {serverAddress}:{serverPort}, expires {expires}");
    return Reply(201, new
    {
        ticket_id = ticketId,
        endpoint = new { address = serverAddress, port = (int)serverPort },
        admission = new { join_code = joinCode },
        expires_at_epoch_s = expires,
    });
});

app.MapPost("/v1/solo-tickets/{id}/renew", (string id, HttpRequest request) =>
{
    if (!Authorised(request)) return Reply(401, new { error = "unauthorized" });
    long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ticketSeconds;
    lock (tickets)
    {
        Lapse();
        if (!tickets.ContainsKey(id)) return Reply(404, new { error = "ticket_not_found" });
        tickets[id] = expires;
    }
    Console.WriteLine($"[allocator] renewed {id}, expires {expires}");
    return Reply(200, new { expires_at_epoch_s = expires });
});

app.MapDelete("/v1/solo-tickets/{id}", (string id, HttpRequest request) =>
{
    if (!Authorised(request)) return Reply(401, new { error = "unauthorized" });
    lock (tickets)
    {
        Lapse();
        if (!tickets.Remove(id)) return Reply(404, new { error = "ticket_not_found" });
    }
    Console.WriteLine($"[allocator] released {id}");
    return Results.StatusCode(204);
});

Console.WriteLine($"[allocator] listening on http://127.0.0.1:{port}/v1/solo-tickets; handing out {serverAddress}:{serverPort}, " +
                  $"protocol {protocolVersion}, build {buildVersion ?? "any"}, tickets of {ticketSeconds} s");
app.Run();

bool Authorised(HttpRequest request) => request.Headers.Authorization == "Bearer " + token;

// A ticket lapses once its expiry has come (caller holds the lock).
void Lapse()
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    foreach (var (id, expires) in tickets.Where(t => t.Value <= now).ToList())
    {
        tickets.Remove(id);
        Console.WriteLine($"[allocator] {id} lapsed (expired {expires})");
    }
}

object ErrorFor(int code) => code switch
{
    429 => new { error = "rate_limited", retry_after_seconds = retryAfter },
    503 => new { error = "capacity_unavailable", retry_after_seconds = retryAfter },
    401 => new { error = "unauthorized" },
    409 => new { error = "protocol_mismatch", expected = protocolVersion },
    _ => new { error = "forced" },
};

static IResult Reply(int code, object body)
{
    if (code != 200 && code != 201) Console.WriteLine($"[allocator] answered {code} {JsonSerializer.Serialize(body)}");
    return Results.Json(body, statusCode: code);
}
