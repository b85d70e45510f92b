using System;
using System.Linq;

namespace VoiceEngine;

/// <summary>
/// Immutable snapshot of one AI call; the constructor normalizes inputs so sinks never see a blank
/// id, null provider or model, non-UTC start or negative duration.
/// </summary>
public sealed class AiTraceRecord
{
    public string OperationId { get; }
    public AiOperationKind Kind { get; }
    public string Provider { get; }
    public string Model { get; }
    public DateTime StartedAtUtc { get; }
    public double DurationMs { get; }
    public bool Success { get; }
    public long? StatusCode { get; }
    public string? RequestJson { get; }
    public string? ResponseJson { get; }
    public string? Error { get; }
    public int? InputTokens { get; }
    public int? OutputTokens { get; }

    public AiTraceRecord(
        string operationId,
        AiOperationKind kind,
        string provider,
        string model,
        DateTime startedAtUtc,
        double durationMs,
        bool success,
        long? statusCode = null,
        string? requestJson = null,
        string? responseJson = null,
        string? error = null,
        int? inputTokens = null,
        int? outputTokens = null)
    {
        // A blank id gets a fresh 32-character hex id, so every record can still be correlated.
        OperationId = string.IsNullOrWhiteSpace(operationId)
            ? Guid.NewGuid().ToString("N")
            : operationId;
        Kind = kind;
        Provider = provider ?? "";
        Model = model ?? "";
        // Local and Unspecified kinds are both converted, so Unspecified is treated as local time.
        StartedAtUtc = startedAtUtc.Kind == DateTimeKind.Utc
            ? startedAtUtc
            : startedAtUtc.ToUniversalTime();
        // Clamps negative durations, e.g. from clock adjustments, to 0.
        DurationMs = Math.Max(0, durationMs);
        Success = success;
        StatusCode = statusCode;
        RequestJson = requestJson;
        ResponseJson = responseJson;
        Error = error;
        InputTokens = inputTokens;
        OutputTokens = outputTokens;
    }
}

/// <summary>
/// Static, sink-free helpers for AI operation traces.
/// </summary>
public static class AiTrace
{
    /// <summary>
    /// Records an operation without allowing the optional trace consumer to
    /// interrupt the voice, LLM, or generation operation it observes.
    /// </summary>
    public static void SafeRecord(IAiTraceSink? sink, AiTraceRecord? record)
    {
        // A missing sink or record means tracing is off, not an error.
        if (sink is null || record is null) return;

        try
        {
            sink.Record(record);
        }
        catch
        {
            // Trace observation is deliberately best-effort.
        }
    }

    /// <summary>
    /// Replaces known secret values with a stable redaction sentinel. This is
    /// exact-string redaction over in-memory values; secrets formed by encoding,
    /// joining, or unknown-name sources are out of scope.
    /// </summary>
    public static string? Redact(string? value, params string[] secrets)
    {
        // Null and empty values come back unchanged; the secrets are not inspected.
        if (string.IsNullOrEmpty(value)) return value;

        var result = value;
        if (secrets is null) return result;

        foreach (var secret in secrets)
        {
            // Empty secrets are skipped because replacing an empty string would throw.
            if (!string.IsNullOrEmpty(secret))
                result = result.Replace(secret, "[REDACTED]");
        }
        return result;
    }
}
