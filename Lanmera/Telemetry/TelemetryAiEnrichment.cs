/*
 * Turns VoiceEngine AI request results into telemetry fields: an outcome status, provider latency
 * read from response metadata, the local playback time left after that latency, and a subsystem
 * label for an operation kind. IsDefaultModel passes that same label to the applied model stack to
 * ask whether the lane was overridden, so the labels here must match the stack's override keys.
 */
using System;
using Newtonsoft.Json.Linq;
using IxdaNo;
using VoiceEngine;

namespace Lanmera.Telemetry
{
    public static class TelemetryAiEnrichment
    {
        public const string StatusSuccess = "success";
        public const string StatusCancelled = "cancelled";
        public const string StatusFailed = "failed";

        public static bool IsCancellation(string error)
        {
            // Matches either spelling, 'canceled' or 'cancelled', anywhere in the message and
            // ignoring case; null or empty is never a cancellation.
            return !string.IsNullOrEmpty(error) &&
                (error.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 error.IndexOf(StatusCancelled, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Maps VoiceEngine's result model to the telemetry outcome vocabulary.</summary>
        public static string Status(bool success, string error)
        {
            if (success) return StatusSuccess;
            return IsCancellation(error) ? StatusCancelled : StatusFailed;
        }

        /// <summary>Provider-side latency only.</summary>
        public static double? ProviderMs(JToken response)
        {
            if (!(response is JObject metadata)) return null;
            // request_ms wins, and provider_ms is read only when request_ms is absent.
            // Non-numeric, negative, NaN or infinite values give null.
            var latency = metadata["request_ms"] ?? metadata["provider_ms"];
            if (latency == null || (latency.Type != JTokenType.Integer && latency.Type != JTokenType.Float)) return null;
            var value = latency.Value<double>();
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 ? value : (double?)null;
        }

        public static double? PlaybackMs(double durationMs, double? providerMs)
        {
            // Without a provider latency, local audio time is not a latency measurement.
            return providerMs.HasValue ? Math.Max(0, durationMs - providerMs.Value) : (double?)null;
        }

        public static string SubsystemFor(AiOperationKind kind)
        {
            switch (kind)
            {
                case AiOperationKind.SpeechTranscription: return "stt";
                case AiOperationKind.CommandParsing: return "parser";
                case AiOperationKind.CharacterDialogue: return "dialogue";
                // Every kind not listed above maps to tts.
                default: return "tts";
            }
        }

        // No applied lane replacement means the shipped/default model was active.
        public static bool IsDefaultModel(AiModelStack appliedStack, AiOperationKind kind)
        {
            return appliedStack == null || !appliedStack.IsOverridden(SubsystemFor(kind));
        }
    }
}
