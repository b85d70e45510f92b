/*
 * Masks credentials in text. The set of known secret values is gathered once at construction: each
 * resolved credential variable, the join-code environment variable and any extra values passed in.
 * Redact first applies three patterns that keep a header or parameter prefix and mask the value
 * after it, then replaces each known secret literally.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Lanmera.Telemetry
{
    /// <summary>Removes secrets and token material from text before it can be shown or stored.</summary>
    public sealed class TelemetryRedactor
    {
        /// <summary>
        /// Group 1 keeps the "authorization ... bearer " prefix, and the token up to whitespace or
        /// a quote is masked. For example, "Authorization: Bearer abc123" becomes "Authorization:
        /// Bearer [REDACTED]".
        /// </summary>
        private static readonly Regex Bearer = new Regex(@"(?i)(authorization[""'\s:=]+bearer\s+)[^\s""']+", RegexOptions.Compiled);
        private static readonly Regex QueryKey = new Regex(@"(?i)([?&](?:key|api_key)=)[^&\s""']+", RegexOptions.Compiled);
        /// <summary>
        /// The value also stops at a comma or closing brace, so JSON-shaped headers keep their
        /// structure.
        /// </summary>
        private static readonly Regex HeaderKey = new Regex(@"(?i)((?:xi-api-key|x-api-key|api-key)[""'\s:=]+)[^\s,""'}]+", RegexOptions.Compiled);
        private readonly string[] _knownSecrets;

        public TelemetryRedactor(params string[] additionalSecrets)
        {
            var values = new List<string>();
            // Each name in ProviderCredentialFile.RequiredVariables is resolved, and any usable
            // value is added.
            foreach (var name in ProviderCredentialFile.RequiredVariables) Add(values, VoiceEngine.EnvApiKey.Resolve(name));
            Add(values, Environment.GetEnvironmentVariable("LANMERA_JOIN_CODE"));
            if (additionalSecrets != null) foreach (var value in additionalSecrets) Add(values, value);
            _knownSecrets = values.ToArray();
        }

        public string Redact(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var result = Bearer.Replace(value, "$1[REDACTED]");
            result = QueryKey.Replace(result, "$1[REDACTED]");
            result = HeaderKey.Replace(result, "$1[REDACTED]");
            // The literal replacement is case-sensitive and runs after the patterns, so it also
            // catches secrets that appear outside any recognized prefix.
            foreach (var secret in _knownSecrets) result = result.Replace(secret, "[REDACTED]");
            return result;
        }

        private static void Add(ICollection<string> values, string value)
        {
            // Blank values, values shorter than 8 characters and duplicates are not added, so such
            // short values are never replaced.
            if (!string.IsNullOrWhiteSpace(value) && value.Length >= 8 && !values.Contains(value)) values.Add(value);
        }
    }
}
