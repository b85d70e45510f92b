using System;
using Newtonsoft.Json.Linq;

namespace VoiceEngine.Http
{
    internal static class GeminiApi
    {
        internal const string EndpointBase = "https://generativelanguage.googleapis.com/v1beta/models/";

        internal static string GenerateContentUrl(string model, string apiKey)
        {
            // The model name and key are escaped separately, so a ':' or '/' in either cannot
            // alter the path or query; a null key becomes an empty value.
            // GEMINI_BASE_URL, when set, replaces the service's scheme and host (a local stand-in).
            string baseUrl = EnvApiKey.Resolve("GEMINI_BASE_URL");
            return (baseUrl == null ? EndpointBase : baseUrl.TrimEnd('/') + "/v1beta/models/") + Uri.EscapeDataString(model) + ":generateContent?key=" + Uri.EscapeDataString(apiKey ?? "");
        }

        internal static JObject ThinkingConfig(string model)
        {
            // gemini-3 models take a thinkingLevel; all others, and a null model, get
            // thinkingBudget 0 instead.
            if (model == null || !model.StartsWith("gemini-3", StringComparison.Ordinal))
                return new JObject { ["thinkingBudget"] = 0 };
            return new JObject { ["thinkingLevel"] = "minimal" };
        }
    }
}
