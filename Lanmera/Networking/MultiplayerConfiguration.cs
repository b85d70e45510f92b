/*
 * Builds one process's multiplayer settings from command-line arguments, environment variables and
 * an optional multiplayer-config.json in StreamingAssets. FromCommandLine parses "--key value"
 * pairs and bare flags, loads and validates the embedded file, then fills each field from the
 * command line first, then an environment variable, then the embedded file or a literal default.
 * An invalid session kind, simulation speed, player count or port, or an enabled embedded file
 * with the wrong protocol, player modes or server provenance, raises ArgumentException. The
 * security checks and RequiresSecureTransport then read the filled fields.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using static System.Environment;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>CLI/environment contract for the headless authority and Unity clients.</summary>
    public sealed class MultiplayerConfiguration
    {
        /// <summary>
        /// An enabled embedded file must carry exactly this protocol_version, or validation throws.
        /// </summary>
        public const int CurrentProtocolVersion = 13;
        public const ushort DefaultPort = 7777;

        public bool IsServer;
        /// <summary>
        /// True only when the process is not a server, --offline is absent, and either
        /// --multiplayer is passed or the embedded file is enabled.
        /// </summary>
        public bool IsMultiplayerClient;
        public string Address = "127.0.0.1";
        public string ListenAddress = "0.0.0.0";
        public ushort Port = DefaultPort;
        public string JoinCode;
        public string ServerCertificatePath;
        public string ServerPrivateKeyPath;
        public string ServerCommonName;
        public string CertificateAuthorityPath;
        public bool AllowInsecureLocalhost;
        public bool SmokeCombatArena;
        public NetworkEntropyConfig NetworkEntropy;

        public bool AutoJoin;

        public bool FreshJoin;

        // Optional identity override.
        public string PlayerName;

        /// <summary>
        /// Zero means no --player-count was given; otherwise it holds a count that
        /// MultiplayerSession.IsSupportedPlayerCount accepted.
        /// </summary>
        public int RequestedPlayerCount;

        /// <summary>
        /// Empty means no override; otherwise it is one of solo, friends-2p, friends-3p or
        /// friends-4p, in lower case.
        /// </summary>
        public string RequestedSessionKind = string.Empty;

        /// <summary>
        /// Always within 1 to 8 after parsing, and 1 when --sim-speed is absent.
        /// </summary>
        public float SimulationSpeed = 1f;

        public bool RequiresSecureTransport => !AllowInsecureLocalhost || !IsLoopback(Address);

        public static MultiplayerConfiguration FromCommandLine(
            string[] arguments = null,
            EmbeddedMultiplayerConfigurationSource embeddedSource =
                EmbeddedMultiplayerConfigurationSource.StreamingAssets)
        {
            // A null array means the process's own arguments are read, since Parse and HasFlag
            // both need an array.
            if (arguments == null) arguments = GetCommandLineArgs();
            var values = Parse(arguments);
            // Any source other than the two handled values throws, so a new enum member must be
            // added to this switch.
            EmbeddedClientConfiguration embedded = embeddedSource switch
            {
                EmbeddedMultiplayerConfigurationSource.StreamingAssets =>
                    LoadEmbeddedClientConfiguration(),
                EmbeddedMultiplayerConfigurationSource.None => null,
                _ => throw new ArgumentOutOfRangeException(nameof(embeddedSource))
            };
            // Null or disabled files pass this check. Their address, port, common name and
            // certificate authority file are still used below as fallbacks.
            ValidateEmbeddedClientConfiguration(embedded);

            bool isServer = HasFlag(arguments, "--server");
            bool offline = HasFlag(arguments, "--offline");
            // As an example of the precedence, the embedded certificate authority file is resolved
            // against StreamingAssets only when neither --certificate-authority nor
            // LANMERA_CERTIFICATE_AUTHORITY is set. SmokeCombatArena and NetworkEntropy take
            // effect only alongside --allow-insecure-localhost, and NetworkEntropy stays null when
            // LANMERA_NET_ENTROPY fails NetworkEntropyConfig.TryParse.
            var configuration = new MultiplayerConfiguration
            {
                IsServer = isServer,
                IsMultiplayerClient = !isServer && !offline &&
                    (HasFlag(arguments, "--multiplayer") ||
                     embedded is { enabled: true }),
                Address = Get(values, "--address", embedded?.address ?? "127.0.0.1"),
                ListenAddress = Get(values, "--listen-address", "0.0.0.0"),
                JoinCode = Get(values, "--join-code", Environment.GetEnvironmentVariable("LANMERA_JOIN_CODE")),
                ServerCertificatePath = Get(values, "--server-certificate", Environment.GetEnvironmentVariable("LANMERA_SERVER_CERTIFICATE")),
                ServerPrivateKeyPath = Get(values, "--server-private-key", Environment.GetEnvironmentVariable("LANMERA_SERVER_PRIVATE_KEY")),
                ServerCommonName = Get(values, "--server-common-name",
                    Environment.GetEnvironmentVariable("LANMERA_SERVER_COMMON_NAME") ??
                    embedded?.server_common_name),
                CertificateAuthorityPath = Get(values, "--certificate-authority",
                    Environment.GetEnvironmentVariable("LANMERA_CERTIFICATE_AUTHORITY") ??
                    ResolveStreamingAsset(embedded?.certificate_authority_file)),
                AllowInsecureLocalhost = HasFlag(arguments, "--allow-insecure-localhost"),
                SmokeCombatArena = HasFlag(arguments,
                    "--smoke-combat-arena") &&
                    HasFlag(arguments, "--allow-insecure-localhost"),
                NetworkEntropy = HasFlag(arguments,
                        "--allow-insecure-localhost") &&
                    NetworkEntropyConfig.TryParse(
                        Environment.GetEnvironmentVariable("LANMERA_NET_ENTROPY"),
                        out var networkEntropy)
                    ? networkEntropy
                    : null,
                AutoJoin = HasFlag(arguments, "--auto-join"),
                FreshJoin = HasFlag(arguments, "--fresh-join"),
                PlayerName = Get(values, "--player-name", null),
                RequestedPlayerCount = ParseRequestedPlayerCount(Get(values,
                    "--player-count", null)),
                RequestedSessionKind = ParseRequestedSessionKind(Get(values,
                    "--session-kind", null)),
                SimulationSpeed = ParseSimulationSpeed(Get(values, "--sim-speed", null))
            };

            // Port precedence is --port, then a positive embedded port, then 7777.
            int defaultPort = embedded is { port: > 0 }
                ? embedded.port
                : DefaultPort;
            string rawPort = Get(values, "--port", defaultPort.ToString());
            // TryParse writes straight into the field. Non-numeric text, values outside 0 to
            // 65535, and zero all throw: '70000' fails parsing and '0' fails the zero check.
            if (!ushort.TryParse(rawPort, out configuration.Port) || configuration.Port == 0)
            {
                throw new ArgumentException($"Invalid multiplayer port '{rawPort}'.");
            }
            return configuration;
        }

        /// <summary>
        /// Both paths only need to be non-blank; whether the files exist is not checked here.
        /// </summary>
        public bool HasRequiredServerSecurity() =>
            !string.IsNullOrWhiteSpace(ServerCertificatePath) &&
            !string.IsNullOrWhiteSpace(ServerPrivateKeyPath);

        /// <summary>
        /// The client needs both the expected server name and a certificate authority path, whether
        /// they came from the command line, the environment or the embedded file.
        /// </summary>
        public bool HasRequiredClientSecurity() =>
            !string.IsNullOrWhiteSpace(ServerCommonName) &&
            !string.IsNullOrWhiteSpace(CertificateAuthorityPath);

        /// <summary>
        /// An argument becomes a key only when it starts with -- and the next argument does not;
        /// ++i consumes that value. Keys match case-insensitively and a repeated key keeps its last
        /// value. For example, '--port 9000 --server' yields only {--port: 9000}, and the bare flag
        /// is left for HasFlag.
        /// </summary>
        private static Dictionary<string, string> Parse(string[] arguments)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < arguments.Length; i++)
            {
                if (arguments[i].StartsWith("--", StringComparison.Ordinal) &&
                    i + 1 < arguments.Length &&
                    !arguments[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    values[arguments[i]] = arguments[++i];
                }
            }
            return values;
        }

        /// <summary>
        /// Scans every argument case-insensitively, including ones Parse took as values, so
        /// '--server 1' still counts as the --server flag.
        /// </summary>
        private static bool HasFlag(string[] arguments, string flag)
        {
            foreach (string argument in arguments)
            {
                if (string.Equals(argument, flag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The fallback applies only when the key is absent; a present value is returned as given,
        /// even if it is blank.
        /// </summary>
        private static string Get(IReadOnlyDictionary<string, string> values, string key, string fallback) =>
            values.TryGetValue(key, out string value) ? value : fallback;

        /// <summary>Blank means no local override.</summary>
        private static string ParseRequestedSessionKind(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Trimming and lower-casing before the check means ' Solo ' is accepted and stored as
            // 'solo'.
            string normalized = value.Trim().ToLowerInvariant();
            if (normalized != "solo" && normalized != "friends-2p" &&
                normalized != "friends-3p" && normalized != "friends-4p")
            {
                throw new ArgumentException(
                    $"Invalid session kind '{value}'. Choose solo, friends-2p, friends-3p, or friends-4p.");
            }
            return normalized;
        }


        private static float ParseSimulationSpeed(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 1f;
            // The invariant culture makes '1.5' parse the same in every locale. IsFinite is needed
            // because NaN fails both range comparisons and would otherwise be accepted.
            if (!float.TryParse(value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float speed) ||
                !float.IsFinite(speed) || speed < 1f || speed > 8f)
            {
                throw new ArgumentException(
                    $"Invalid --sim-speed '{value}'. Choose 1 to 8.");
            }
            return speed;
        }

        private static int ParseRequestedPlayerCount(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            // Non-numeric text and unsupported counts both throw, while a blank value has already
            // returned 0.
            if (!int.TryParse(value, out int count) ||
                !MultiplayerSession.IsSupportedPlayerCount(count))
            {
                throw new ArgumentException(
                    $"Invalid multiplayer player count '{value}'. Choose 2, 3, or 4.");
            }
            return count;
        }

        private static void ValidateEmbeddedClientConfiguration(
            EmbeddedClientConfiguration embedded)
        {
            // Only an enabled file is checked; a null or disabled file returns at once.
            if (embedded is not { enabled: true }) return;

            if (embedded.protocol_version != CurrentProtocolVersion)
            {
                throw new ArgumentException(
                    $"Embedded multiplayer protocol {embedded.protocol_version} does not match runtime protocol {CurrentProtocolVersion}.");
            }
            // The list must be exactly [2, 3, 4] in that order, so [2, 4, 3] or [2, 3] fails.
            if (embedded.supported_player_counts is not { Length: 3 } ||
                embedded.supported_player_counts[0] != 2 ||
                embedded.supported_player_counts[1] != 3 ||
                embedded.supported_player_counts[2] != 4)
            {
                throw new ArgumentException(
                    "Embedded multiplayer modes must be exactly 2, 3, and 4 players.");
            }
            // The image reference must match one fixed image path ending in a tag of 40 lowercase
            // hex digits, which is captured as group 1.
            var match = Regex.Match(
                embedded.server_image ?? string.Empty,
                "^us-west1-docker\\.pkg\\.dev/sample-studio/lanmera-services/lanmera-server:([0-9a-f]{40})$",
                RegexOptions.CultureInvariant);
            // Provenance holds only when the image matches, the digest is 'sha256:' followed by 64
            // lowercase hex digits, and server_build_commit equals the captured tag exactly.
            if (!match.Success ||
                !Regex.IsMatch(embedded.server_image_digest ?? string.Empty,
                    "^sha256:[0-9a-f]{64}$", RegexOptions.CultureInvariant) ||
                !string.Equals(embedded.server_build_commit, match.Groups[1].Value,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Embedded multiplayer server provenance is missing or inconsistent.");
            }
        }

        // Client network configuration packaged in StreamingAssets as
        // multiplayer-config.json.
        [Serializable]
        private sealed class EmbeddedClientConfiguration
        {
            /// <summary>
            /// The field names must match the JSON keys JsonUtility reads, and any missing key
            /// keeps the field's default value.
            /// </summary>
            public bool enabled;
            public string address;
            public int port;
            public int protocol_version;
            public int[] supported_player_counts;
            public string server_common_name;
            public string certificate_authority_file;
            // Optional solo online allocator.
            public string solo_allocator_url;
            public string solo_allocator_token;
            public bool online_solo_enabled;
            // Server provenance; validated but not copied into the configuration.
            public string server_image;
            public string server_image_digest;
            public string server_build_commit;
        }

        /// <summary>
        /// Reads the file again on each call. It yields null URL and token and false when the file
        /// is absent or fails to load.
        /// </summary>
        internal static EmbeddedOnlineSoloConfiguration LoadEmbeddedOnlineSoloConfiguration()
        {
            var embedded = LoadEmbeddedClientConfiguration();
            return new EmbeddedOnlineSoloConfiguration(
                embedded?.solo_allocator_url,
                embedded?.solo_allocator_token,
                embedded is { online_solo_enabled: true });
        }

        private static EmbeddedClientConfiguration LoadEmbeddedClientConfiguration()
        {
            // Any exception, whether from the path, file IO or JSON parsing, yields null just like
            // an absent file, so callers fall back to their defaults.
            try
            {
                string path = Path.Combine(
                    Application.streamingAssetsPath,
                    "multiplayer-config.json");
                return File.Exists(path)
                    ? JsonUtility.FromJson<EmbeddedClientConfiguration>(
                        File.ReadAllText(path))
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private static string ResolveStreamingAsset(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            // Rooted paths pass through unchanged, while relative ones are joined to
            // StreamingAssets, so 'ca.pem' becomes '<streamingAssets>/ca.pem'.
            return Path.IsPathRooted(relativePath)
                ? relativePath
                : Path.Combine(Application.streamingAssetsPath, relativePath);
        }

        private static bool IsLoopback(string address) =>
            string.Equals(address, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(address, "::1", StringComparison.OrdinalIgnoreCase);
    }
}
