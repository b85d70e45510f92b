/*
 * Keeps the tester's display name and a per-install identifier in Unity PlayerPrefs. Consent is
 * fixed: ChoiceMade and Enabled always return true, and Save stores the current consent version
 * with the enabled flag set to 1. The install id is created lazily on first read, and PlayerName
 * falls back to a label built from it, so reading PlayerName can write to PlayerPrefs.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Lanmera.Telemetry
{
    /// <summary>Local tester identity. Playtest builds make upload a mandatory condition of play.</summary>
    public static class TelemetryConsent
    {
        public const int CurrentVersion = 2;
        public const bool MandatoryForPlaytest = true;

        private const string VersionKey = "lanmera.telemetry.consent_version";
        private const string EnabledKey = "lanmera.telemetry.enabled";
        private const string PlayerNameKey = "lanmera.telemetry.player_name";
        private const string InstallIdKey = "lanmera.telemetry.install_id";

        public static bool ChoiceMade => true;
        public static bool Enabled => true;

        public static string PlayerName
        {
            get
            {
                var value = NormalizeName(PlayerPrefs.GetString(PlayerNameKey, ""));
                // The install id is 32 hex characters, so the first 8 are always there, giving
                // 'Playtester-' followed by 8 hex digits.
                return value.Length > 0 ? value : "Playtester-" + InstallId.Substring(0, 8);
            }
        }

        public static string InstallId
        {
            get
            {
                var existing = PlayerPrefs.GetString(InstallIdKey, "");
                // Generates and saves a new id when the stored value is missing or is not a
                // dashless 32-digit GUID.
                if (!Guid.TryParseExact(existing, "N", out _))
                {
                    // The generated identity is local telemetry configuration, never secret-bearing.
                    var generated = Guid.NewGuid();
                    existing = generated.ToString("N");
                    PlayerPrefs.SetString(InstallIdKey, existing);
                    PlayerPrefs.Save();
                }
                return existing;
            }
        }

        public static bool IsValidName(string value) => NormalizeName(value).Length > 0;

        public static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Drop control characters before bounding. Do not transform player-authored characters.
            return new string(value.Trim().Where(character => !char.IsControl(character)).Take(32).ToArray()).Trim();
        }

        public static void Save(bool enabled, string playerName)
        {
            var normalized = NormalizeName(playerName);
            PlayerPrefs.SetInt(VersionKey, CurrentVersion);
            PlayerPrefs.SetInt(EnabledKey, 1);
            // A blank name leaves any previously stored name in place.
            if (normalized.Length > 0) PlayerPrefs.SetString(PlayerNameKey, normalized);
            // Reading InstallId creates it if needed, so the single Save below writes it along
            // with the rest.
            var _ = InstallId;
            PlayerPrefs.Save();
        }
    }
}
