/*
 * Represents the window mode and size as an immutable value and stores it in PlayerPrefs next to a
 * version number. Every read and save passes through Normalize, which turns an unknown mode into
 * Windowed and any size outside four presets into 1280×720. Load returns Default unless the stored
 * version matches. ApplyAndSave normalizes the selection, applies it, then writes and saves all
 * four keys. Borderless fullscreen ignores the chosen size and uses the display's native
 * resolution.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Player
{
    /// <summary>
    /// Immutable: WithMode and WithResolution return copies with one part changed.
    /// </summary>
    public readonly struct PlaytestDisplaySelection
    {
        public PlaytestDisplaySelection(PlaytestDisplayMode mode, int width, int height)
        {
            Mode = mode;
            Width = width;
            Height = height;
        }

        public PlaytestDisplayMode Mode { get; }
        public int Width { get; }
        public int Height { get; }

        public PlaytestDisplaySelection WithMode(PlaytestDisplayMode mode)
        {
            return new PlaytestDisplaySelection(mode, Width, Height);
        }

        public PlaytestDisplaySelection WithResolution(int width, int height)
        {
            return new PlaytestDisplaySelection(Mode, width, height);
        }
    }

    public static class PlaytestDisplaySettings
    {
        /// <summary>
        /// Load ignores the other keys unless this exact number was stored, including when nothing
        /// was ever saved and the read returns 0.
        /// </summary>
        private const int SettingsVersion = 1;

        private const string VersionKey = "lanmera.display.version";
        private const string ModeKey = "lanmera.display.mode";
        private const string WidthKey = "lanmera.display.width";
        private const string HeightKey = "lanmera.display.height";

        /// <summary>
        /// Every preset is windowed. Normalize compares only their Width and Height, never their
        /// mode.
        /// </summary>
        private static readonly PlaytestDisplaySelection[] SupportedPresets =
        {
            new PlaytestDisplaySelection(PlaytestDisplayMode.Windowed, 1024, 576),
            new PlaytestDisplaySelection(PlaytestDisplayMode.Windowed, 1280, 720),
            new PlaytestDisplaySelection(PlaytestDisplayMode.Windowed, 1600, 900),
            new PlaytestDisplaySelection(PlaytestDisplayMode.Windowed, 1920, 1080),
        };

        /// <summary>
        /// A new value on each read. It is also the fallback size for any size that is not a
        /// preset.
        /// </summary>
        public static PlaytestDisplaySelection Default =>
            new PlaytestDisplaySelection(PlaytestDisplayMode.Windowed, 1280, 720);

        public static IReadOnlyList<PlaytestDisplaySelection> Presets => SupportedPresets;

        public static PlaytestDisplaySelection Normalize(int mode, int width, int height)
        {
            // An int that names no PlaytestDisplayMode member falls back to Windowed.
            var normalizedMode = Enum.IsDefined(typeof(PlaytestDisplayMode), mode)
                ? (PlaytestDisplayMode)mode
                : Default.Mode;

            // The size must match a preset exactly. 1600×900 is kept, while 1600×1000 becomes
            // 1280×720, and the mode is kept either way.
            foreach (var preset in SupportedPresets)
            {
                if (preset.Width == width && preset.Height == height)
                {
                    return new PlaytestDisplaySelection(normalizedMode, width, height);
                }
            }

            return new PlaytestDisplaySelection(normalizedMode, Default.Width, Default.Height);
        }

        public static PlaytestDisplaySelection Load()
        {
            // A missing or mismatched version returns Default without normalizing or reading the
            // stored values.
            if (PlayerPrefs.GetInt(VersionKey, 0) != SettingsVersion)
            {
                return Default;
            }

            return Normalize(PlayerPrefs.GetInt(ModeKey, (int)Default.Mode),
                PlayerPrefs.GetInt(WidthKey, Default.Width),
                PlayerPrefs.GetInt(HeightKey, Default.Height));
        }

        public static PlaytestDisplaySelection ApplySavedOrDefault()
        {
            var selection = Load();
            Apply(selection);
            return selection;
        }

        public static void ApplyAndSave(PlaytestDisplaySelection selection)
        {
            // The selection is normalized before use, so a caller cannot apply or persist a size
            // outside the presets.
            var normalized = Normalize((int)selection.Mode, selection.Width, selection.Height);
            Apply(normalized);

            // Keys are written only after Apply. The version key marks the other three as valid
            // for the next Load.
            PlayerPrefs.SetInt(VersionKey, SettingsVersion);
            PlayerPrefs.SetInt(ModeKey, (int)normalized.Mode);
            PlayerPrefs.SetInt(WidthKey, normalized.Width);
            PlayerPrefs.SetInt(HeightKey, normalized.Height);
            PlayerPrefs.Save();
        }

        private static void Apply(PlaytestDisplaySelection normalized)
        {
            // Borderless uses the main display's native size when available, otherwise the current
            // resolution. The normalized Width and Height are then only logged.
            if (normalized.Mode == PlaytestDisplayMode.BorderlessFullscreen)
            {
                var width = Display.main == null
                    ? Screen.currentResolution.width : Display.main.systemWidth;
                var height = Display.main == null
                    ? Screen.currentResolution.height : Display.main.systemHeight;
                Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
            }
            else
            {
                Screen.SetResolution(normalized.Width, normalized.Height,
                    FullScreenMode.Windowed);
            }

            Debug.Log("[display] applied mode=" + normalized.Mode.ToString() + " " +
                      "window=" + normalized.Width + "x" + normalized.Height);
        }
    }
}
