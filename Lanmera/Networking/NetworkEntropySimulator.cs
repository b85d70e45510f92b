/*
 * Simulates delay, jitter and loss for byte payloads, and resolves the online solo allocator
 * settings. NetworkEntropyConfig parses a semicolon-separated key=value string into seconds and a
 * probability; NetworkEntropySimulator draws from a Random seeded by it, so the same seed and call
 * sequence reproduce the same losses and delays. Payloads wait in a queue sorted by release time
 * until DrainDue is called with a clock on the same time base as Enqueue. OnlineSoloConfig
 * combines command-line arguments, environment variables and embedded defaults into a URL, token
 * and enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lanmera.Networking
{
    public sealed class NetworkEntropyConfig
    {
        public double OneWayDelaySeconds { get; private set; }
        public double JitterSeconds { get; private set; }
        public double LossProbability { get; private set; }
        /// <summary>
        /// A directly constructed config has zero delay, jitter and loss and seed 42, the same seed
        /// TryParse falls back to.
        /// </summary>
        public int Seed { get; private set; } = 42;

        /// <summary>
        /// Returns a copy of this configuration that uses a different random seed.
        /// </summary>
        public NetworkEntropyConfig WithSeed(int seed)
        {
            return new NetworkEntropyConfig
            {
                OneWayDelaySeconds = OneWayDelaySeconds,
                JitterSeconds = JitterSeconds,
                LossProbability = LossProbability,
                Seed = seed,
            };
        }

        /// <summary>
        /// Example: "rtt_ms=80;jitter_ms=10;loss_pct=5" gives 0.04 s one-way delay, 0.01 s jitter
        /// and loss 0.05. A part without exactly one '=', a negative or non-finite value, or an
        /// unknown key rejects the whole string, so a trailing ';' fails too; a repeated key keeps
        /// its last value.
        /// </summary>
        public static bool TryParse(string text, out NetworkEntropyConfig config)
        {
            config = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            double rtt = 0, jitter = 0, loss = 0;
            int seed = 42;
            foreach (string part in text.Split(';'))
            {
                string[] pair = part.Split('=');
                double value;
                if (pair.Length != 2 || !double.TryParse(pair[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) || !double.IsFinite(value) || value < 0)
                    return false;
                switch (pair[0].Trim().ToLowerInvariant())
                {
                    case "rtt_ms": rtt = value; break;
                    case "jitter_ms": jitter = value; break;
                    case "loss_pct": loss = value; break;
                    // Truncated toward zero, so 7.9 becomes 7.
                    case "seed": seed = (int)value; break;
                    default: return false;
                }
            }
            // At least one of delay, jitter or loss must be positive; a seed alone is rejected.
            if (rtt <= 0 && jitter <= 0 && loss <= 0) return false;
            config = new NetworkEntropyConfig
            {
                OneWayDelaySeconds = rtt / 2000d,
                JitterSeconds = jitter / 1000d,
                LossProbability = Math.Min(1, loss / 100d),
                Seed = seed
            };
            return true;
        }
    }

    public sealed class NetworkEntropySimulator
    {
        private readonly struct Delayed
        {
            public Delayed(double releaseAt, byte[] payload) { ReleaseAt = releaseAt; Payload = payload; }
            public double ReleaseAt { get; }
            public byte[] Payload { get; }
        }

        private readonly NetworkEntropyConfig _config;
        private readonly Random _random;
        private readonly List<Delayed> _queue = new List<Delayed>();
        public NetworkEntropySimulator(NetworkEntropyConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _random = new Random(config.Seed);
        }
        public int PendingCount => _queue.Count;
        /// <summary>
        /// &amp;&amp; short-circuits, so with zero loss no random number is drawn and the jitter
        /// sequence is unaffected.
        /// </summary>
        public bool RollLoss() => _config.LossProbability > 0 && _random.NextDouble() < _config.LossProbability;
        public void Enqueue(byte[] payload, double nowSeconds)
        {
            // Null or empty payloads are dropped silently and never counted as pending.
            if (payload == null || payload.Length == 0) return;
            // Example: now 10, delay 0.04, jitter 0.01 and a draw of 0.5 release at 10.045; since
            // jitter varies per payload, later payloads can overtake earlier ones.
            double releaseAt = nowSeconds + _config.OneWayDelaySeconds + _config.JitterSeconds * _random.NextDouble();
            // Keep FIFO for equal/later release times.
            int index = _queue.Count;
            while (index > 0 && _queue[index - 1].ReleaseAt > releaseAt) index--;
            // Scanning back from the tail keeps the list ascending by release time, which DrainDue
            // relies on to stop at the first entry not yet due.
            _queue.Insert(index, new Delayed(releaseAt, payload));
        }
        /// <summary>
        /// Appends due payloads to into in release order and returns how many moved.
        /// </summary>
        public int DrainDue(double nowSeconds, List<byte[]> into)
        {
            if (into == null) throw new ArgumentNullException(nameof(into));
            int moved = 0;
            while (_queue.Count > 0 && _queue[0].ReleaseAt <= nowSeconds)
            {
                into.Add(_queue[0].Payload);
                _queue.RemoveAt(0);
                moved++;
            }
            return moved;
        }
        /// <summary>
        /// Drops pending payloads but keeps the Random state, so later draws continue the same
        /// sequence.
        /// </summary>
        public void Clear() => _queue.Clear();
    }

    internal readonly struct EmbeddedOnlineSoloConfiguration
    {
        public EmbeddedOnlineSoloConfiguration(string allocatorUrl, string token, bool enabled)
        {
            AllocatorUrl = allocatorUrl ?? string.Empty;
            Token = token ?? string.Empty;
            Enabled = enabled;
        }

        public string AllocatorUrl { get; }
        public string Token { get; }
        public bool Enabled { get; }
    }

    public sealed class OnlineSoloConfig
    {
        public const string AllocatorUrlEnvironmentVariable = "LANMERA_SOLO_ALLOCATOR_URL";
        public const string AllocatorTokenEnvironmentVariable = "LANMERA_SOLO_ALLOCATOR_TOKEN";
        public const string EnabledEnvironmentVariable = "LANMERA_ONLINE_SOLO";
        public const string AllocatorUrlArgument = "--solo-allocator";

        private OnlineSoloConfig(string allocatorUrl, string token, bool enabled)
        {
            AllocatorUrl = allocatorUrl;
            Token = token;
            Enabled = enabled;
        }

        public string AllocatorUrl { get; }
        public string Token { get; }
        public bool Enabled { get; }

        public static OnlineSoloConfig ResolveForProcess()
        {
            EmbeddedOnlineSoloConfiguration embedded =
                MultiplayerConfiguration.LoadEmbeddedOnlineSoloConfiguration();

            return Resolve(
                Environment.GetCommandLineArgs(),
                Environment.GetEnvironmentVariable,
                embedded.AllocatorUrl,
                embedded.Token,
                embedded.Enabled,
                UnityEngine.Debug.isDebugBuild);
        }

        /// <summary>
        /// The URL comes from --solo-allocator, else the environment variable unless blank, else
        /// the embedded value; the token has no command-line source. A blank --solo-allocator value
        /// still wins and leaves the URL empty, which disables the feature.
        /// </summary>
        public static OnlineSoloConfig Resolve(
            string[] arguments,
            Func<string, string> environment,
            string embeddedAllocatorUrl,
            string embeddedAllocatorToken,
            bool embeddedEnabled,
            bool isDebugBuild)
        {
            if (environment == null) environment = _ => null;
            Dictionary<string, string> values = Parse(arguments ?? Array.Empty<string>());

            // Explicit environment overrides embedded defaults.
            string url = Normalize(Get(values, AllocatorUrlArgument, FirstPresent(
                environment(AllocatorUrlEnvironmentVariable),
                embeddedAllocatorUrl)));
            string token = Normalize(FirstPresent(
                environment(AllocatorTokenEnvironmentVariable),
                embeddedAllocatorToken));
            string enabled = Normalize(environment(EnabledEnvironmentVariable));

            bool disabled = IsGateValue(enabled, "0", "false");
            bool forced = IsGateValue(enabled, "1", "true");
            // An empty URL or "0"/"false" in the enabled variable always disables; otherwise
            // embedded enabled, "1"/"true" or a debug build enables. Example: release build,
            // embedded off, variable "true" and a URL set gives enabled.
            bool configured = !string.IsNullOrEmpty(url) && !disabled &&
                (embeddedEnabled || forced || isDebugBuild);

            return new OnlineSoloConfig(url, token, configured);
        }

        /// <summary>
        /// Collects "--name value" pairs with case-insensitive names; a flag followed by another
        /// flag, or left last, has no value and is skipped, and a repeated name keeps its last
        /// value.
        /// </summary>
        private static Dictionary<string, string> Parse(string[] arguments)
        {
            Dictionary<string, string> values =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index + 1 < arguments.Length; index++)
            {
                if (!arguments[index].StartsWith("--", StringComparison.Ordinal) ||
                    arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }
                // Pre-increment steps past the consumed value so it is not read as a name.
                values[arguments[index]] = arguments[++index];
            }
            return values;
        }

        private static string Get(
            IReadOnlyDictionary<string, string> values,
            string key,
            string fallback)
        {
            return values.TryGetValue(key, out string value) ? value : fallback;
        }

        private static string FirstPresent(string preferred, string fallback)
        {
            return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static bool IsGateValue(string value, string first, string second)
        {
            // Case-insensitive; null or any other value, such as "yes", matches neither gate.
            return string.Equals(value, first, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}
