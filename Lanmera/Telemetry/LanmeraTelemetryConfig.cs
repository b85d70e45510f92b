/*
 * Builds the telemetry settings from telemetry-config.json under StreamingAssets, starting from
 * built-in defaults and overriding them with whatever keys the file supplies. Load never throws: a
 * missing file, unreadable text or bad JSON leaves the defaults in place, with Endpoint and
 * IngestToken null, so CanUpload reports false.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lanmera.Telemetry
{
    /// <summary>Compiled telemetry endpoint/token from StreamingAssets (may be empty).</summary>
    public sealed class LanmeraTelemetryConfig
    {
        public string Endpoint { get; private set; }
        public string IngestToken { get; private set; }
        public string BuildVersion { get; private set; }
        public string BuildCommit { get; private set; }
        public string ProtocolVersion { get; private set; }

        /// <summary>
        /// True only for an absolute https URI plus a non-blank token; an http endpoint or a null
        /// Endpoint from an absent key gives false.
        /// </summary>
        public bool CanUpload =>
            Uri.TryCreate(Endpoint, UriKind.Absolute, out Uri uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            !string.IsNullOrWhiteSpace(IngestToken);

        public static LanmeraTelemetryConfig Load()
        {
            var config = new LanmeraTelemetryConfig
            {
                BuildVersion = string.IsNullOrWhiteSpace(Application.version)
                    ? "development" : Application.version,
                BuildCommit = "unknown",
                ProtocolVersion = "none"
            };

            try
            {
                string path = Path.Combine(
                    Application.streamingAssetsPath, "telemetry-config.json");
                if (!File.Exists(path))
                {
                    return config;
                }

                JObject root = JObject.Parse(File.ReadAllText(path));
                // Trailing slashes are trimmed; a missing key keeps Endpoint null rather than
                // throwing.
                config.Endpoint = ((string)root["endpoint"])?.TrimEnd('/');
                config.IngestToken = (string)root["ingest_token"];
                // Absent keys fall back to the defaults set above, so BuildVersion stays
                // Application.version or "development".
                config.BuildVersion = (string)root["build_version"] ?? config.BuildVersion;
                config.BuildCommit = (string)root["build_commit"] ?? config.BuildCommit;
                config.ProtocolVersion = (string)root["protocol_version"] ?? config.ProtocolVersion;
            }
            catch
            {
            }

            return config;
        }
    }
}
