/*
 * Adds one persistent screenshot helper to each non-server process before the first scene loads,
 * and drives it from F9, F12 and two command-line switches. F9 flips the shared HUD-hidden flag in
 * ContentCaptureState and disables every TextMesh renderer. It records each renderer's prior
 * enabled state so RestoreWorldLabels can put it back. While the HUD is hidden, LateUpdate sweeps
 * again once per second to catch labels created later. F12 requests a PNG in the resolved output
 * folder and writes a sibling JSON file with build, scene, resolution and camera details.
 * OnDestroy undoes the label hiding and clears the shared flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IxdaNo;
using Lanmera.Networking;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Lanmera.Player
{
    public sealed class ContentCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Holds the original enabled state of each renderer hidden since the last restore. Only
        /// the first value seen is stored, so repeated hide sweeps never overwrite it with false.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _labelVisibility =
            new Dictionary<Renderer, bool>();
        /// <summary>
        /// Unscaled time after which LateUpdate may sweep for new labels. It starts at zero, so the
        /// first hidden frame sweeps at once.
        /// </summary>
        private float _nextLabelRefresh;

        /// <summary>
        /// Set in Awake by the first instance, which later duplicates defer to. It returns to null
        /// only when that instance is destroyed.
        /// </summary>
        public static ContentCaptureController Instance { get; private set; }
        /// <summary>
        /// Resolved once in Awake. CaptureScreenshot creates the folder on demand.
        /// </summary>
        public string OutputDirectory { get; private set; }
        /// <summary>
        /// Set when a capture is requested, to the same path CaptureScreenshot returns.
        /// </summary>
        public string LastCapturePath { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            MultiplayerBootstrap.EnsureInstalled();
            // Server processes get no capture object, and an existing instance prevents a second
            // one.
            if (MultiplayerBootstrap.IsServerProcess ||
                FindFirstObjectByType<ContentCaptureController>() != null)
            {
                return;
            }

            var go = new GameObject("Content Capture");
            // Keeps the single instance, and its record of hidden labels, across scene loads.
            DontDestroyOnLoad(go);
            go.AddComponent<ContentCaptureController>();
        }

        private void Awake()
        {
            // A duplicate removes its whole GameObject and leaves Instance and the shared flag
            // alone.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Every live instance starts with the HUD visible, even if the shared flag was left
            // set.
            ContentCaptureState.SetHudHidden(false);
            OutputDirectory = ResolveOutputDirectory();
        }

        private void Start()
        {
            // The window size changes only when the argument parses, and the window is always
            // forced to windowed mode.
            if (ContentCaptureState.TryParseResolution(CommandLineValue("--capture-resolution="),
                    out var width, out var height))
            {
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
                Debug.Log(string.Format("[capture] requested window: {0}x{1}", width, height));
            }

            // The argument must equal --capture-clean exactly, ignoring case. When present, the
            // session starts with the HUD and labels hidden.
            if (Array.Exists(Environment.GetCommandLineArgs(),
                    value => string.Equals(value, "--capture-clean",
                        StringComparison.OrdinalIgnoreCase)))
            {
                SetHudHidden(true);
            }
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake never became Instance, so it must not restore labels
            // or clear state owned by the live one.
            if (Instance != this)
            {
                return;
            }

            RestoreWorldLabels();
            // Global HUD concealment must not outlive the capture system.
            Instance = null;
            ContentCaptureState.SetHudHidden(false);
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            // With no keyboard, or while any local modal blocks input, neither hotkey works.
            if (keyboard == null || LocalInputModalGate.IsBlocked)
            {
                return;
            }

            if (keyboard[Key.F9].wasPressedThisFrame)
            {
                SetHudHidden(!ContentCaptureState.HudHidden);
            }

            if (keyboard[Key.F12].wasPressedThisFrame)
            {
                // Either Shift key doubles the output size. On a 1280×720 window, Shift+F12 gives
                // a 2560×1440 "highres" shot and plain F12 gives a 1280×720 "gameplay" shot.
                var highResolution = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                CaptureScreenshot(highResolution ? "highres" : "gameplay",
                    highResolution ? 2 : 1);
            }
        }

        private void LateUpdate()
        {
            // Does nothing while the HUD is visible. While hidden, it sweeps at most once per
            // second of unscaled time, so a timeScale of 0 does not stop it.
            if (!ContentCaptureState.HudHidden || Time.unscaledTime < _nextLabelRefresh)
            {
                return;
            }

            // Floating local labels are created per frame; hide new ones while concealed.
            ApplyWorldLabelVisibility(hidden: true);
            // Schedules the next sweep one second from now.
            _nextLabelRefresh = Time.unscaledTime + 1.0f;
        }

        public void SetHudHidden(bool hidden)
        {
            ContentCaptureState.SetHudHidden(hidden);
            // hidden=false re-enables every recorded renderer to its saved state and forgets them
            // all. hidden=true disables every TextMesh renderer that exists now.
            ApplyWorldLabelVisibility(hidden);
            // Tribe, dwelling, player, body-zone and combat-intent labels all own
            // TextMesh instances. Hiding only overlays leaves them in the capture.
            Debug.Log("[capture] HUD " + (hidden ? "hidden" : "visible") +
                      "; F9 toggles, F12 captures, Shift+F12 captures at 2x.");
        }

        /// <summary>
        /// Returns the PNG path requested from Unity. superSize is clamped to 1..4, so 0 becomes 1
        /// and 8 becomes 4.
        /// </summary>
        public string CaptureScreenshot(string label = "gameplay", int superSize = 1)
        {
            superSize = Mathf.Clamp(superSize, 1, 4);
            Directory.CreateDirectory(OutputDirectory);
            // Re-applies the current flag just before capturing, so labels spawned since the last
            // LateUpdate sweep are hidden too. When the HUD is visible, this instead restores and
            // clears the record.
            ApplyWorldLabelVisibility(ContentCaptureState.HudHidden);

            // One UTC timestamp feeds both the file name and the metadata, so the two agree.
            var at = DateTimeOffset.UtcNow;
            var outputWidth = Screen.width * superSize;
            var outputHeight = Screen.height * superSize;
            var baseName = ContentCaptureState.BuildBaseFileName(
                at, label, outputWidth, outputHeight);
            // Avoids overwriting an earlier capture that produced the same base name.
            var path = UniquePath(OutputDirectory, baseName, ".png");
            ScreenCapture.CaptureScreenshot(path, superSize);
            LastCapturePath = path;
            // A failure writing the metadata is logged inside WriteMetadata and does not change
            // the returned path.
            WriteMetadata(path, at, label, superSize);
            Debug.Log("[capture] screenshot requested: " + path);
            return path;
        }

        private void WriteMetadata(string pngPath, DateTimeOffset capturedAt,
            string label, int superSize)
        {
            try
            {
                // Camera.main can be null, in which case the position and rotation fields stay
                // empty strings.
                var cameraObject = Camera.main;
                // Output size is recomputed from the same Screen size and superSize used for the
                // file name, so on a 1600×900 window at 2x it records 3200×1800.
                var metadata = new CaptureMetadata
                {
                    capturedUtc = capturedAt.ToString("O", CultureInfo.InvariantCulture),
                    label = ContentCaptureState.SanitizeLabel(label),
                    imageFile = Path.GetFileName(pngPath),
                    buildVersion = string.IsNullOrWhiteSpace(Application.version)
                        ? "development"
                        : Application.version,
                    buildGuid = Application.buildGUID,
                    scene = SceneManager.GetActiveScene().name,
                    sourceWidth = Screen.width,
                    sourceHeight = Screen.height,
                    superSize = superSize,
                    outputWidth = Screen.width * superSize,
                    outputHeight = Screen.height * superSize,
                    hudHidden = ContentCaptureState.HudHidden,
                    cameraMode = CameraModeController.Instance == null
                        ? "unknown" : CameraModeController.Instance.Mode.ToString(),
                    cameraPosition = cameraObject == null
                        ? "" : FormatVector(cameraObject.transform.position),
                    cameraRotation = cameraObject == null
                        ? "" : FormatVector(cameraObject.transform.eulerAngles),
                };
                // Path.ChangeExtension swaps only the last extension, so "shot.png" pairs with
                // "shot.json" in the same folder.
                File.WriteAllText(Path.ChangeExtension(pngPath, ".json"),
                    JsonUtility.ToJson(metadata, prettyPrint: true));
            }
            catch (Exception exception)
            {
                // Any exception while building or writing the JSON is reduced to one warning, and
                // the capture request still stands.
                Debug.LogWarning("[capture] screenshot metadata failed: " +
                                 exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static string ResolveOutputDirectory()
        {
            var explicitDirectory = CommandLineValue("--capture-output=");
            if (!string.IsNullOrWhiteSpace(explicitDirectory))
            {
                // Precedence is the --capture-output argument, then LANMERA_CAPTURE_OUTPUT, then the
                // Pictures folder. Relative paths resolve against the working directory.
                return Path.GetFullPath(explicitDirectory);
            }

            var environmentDirectory = Environment.GetEnvironmentVariable("LANMERA_CAPTURE_OUTPUT");
            if (!string.IsNullOrWhiteSpace(environmentDirectory))
            {
                return Path.GetFullPath(environmentDirectory);
            }

            // If the Pictures folder cannot be resolved, the game's persistent data path is used.
            // Both end in the "Uncle Lanmera/Captures" subfolders.
            var pictures = Environment.GetFolderPath(
                Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrWhiteSpace(pictures))
            {
                pictures = Application.persistentDataPath;
            }
            return Path.Combine(pictures, "Uncle Lanmera", "Captures");
        }

        /// <summary>
        /// Returns the text after the first argument that starts with the prefix, ignoring case,
        /// with surrounding double quotes trimmed, or null if none matches. For example,
        /// --capture-output="shots" yields shots.
        /// </summary>
        private static string CommandLineValue(string prefix)
        {
            foreach (var argument in Environment.GetCommandLineArgs())
            {
                if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return argument.Substring(prefix.Length).Trim('"');
                }
            }
            return null;
        }

        private void ApplyWorldLabelVisibility(bool hidden)
        {
            // Un-hiding is handled by restoring the saved states, not by enabling every TextMesh.
            if (!hidden)
            {
                RestoreWorldLabels();
                return;
            }

            // Inactive objects are included, so a label that is switched on later is already
            // disabled and its state recorded.
            foreach (var label in FindObjectsByType<TextMesh>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var renderer = label.GetComponent<Renderer>();
                if (renderer == null)
                {
                    continue;
                }

                // A renderer seen for the first time stores its current state. For one already
                // recorded, that state is the pre-hide value and must not be replaced.
                if (!_labelVisibility.ContainsKey(renderer))
                {
                    _labelVisibility.Add(renderer, renderer.enabled);
                }
                renderer.enabled = false;
            }
        }

        private void RestoreWorldLabels()
        {
            foreach (var entry in _labelVisibility)
            {
                // A renderer destroyed while hidden compares equal to null under Unity's
                // overloaded ==, so it is skipped.
                if (entry.Key != null)
                {
                    entry.Key.enabled = entry.Value;
                }
            }
            // Clearing lets the next hide record fresh states instead of reusing stale ones.
            _labelVisibility.Clear();
        }

        /// <summary>
        /// If name.png exists it tries name-2.png, then name-3.png, and so on, until it finds a
        /// free file name.
        /// </summary>
        private static string UniquePath(string directory, string baseName, string extension)
        {
            var path = Path.Combine(directory, baseName + extension);
            var collision = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(directory,
                    string.Format(CultureInfo.InvariantCulture, "{0}-{1}{2}",
                        baseName, collision, extension));
                collision++;
            }
            return path;
        }

        /// <summary>
        /// Formats each component with up to three decimals in invariant culture, so (1.5, 2,
        /// -0.1234) becomes "1.5,2,-0.123".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return value.x.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   value.y.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   value.z.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// JsonUtility writes only the public fields of a Serializable class, and each field name
        /// becomes a JSON key.
        /// </summary>
        [Serializable]
        private sealed class CaptureMetadata
        {
            public string capturedUtc;
            public string label;
            public string imageFile;
            public string buildVersion;
            public string buildGuid;
            public string scene;
            public int sourceWidth;
            public int sourceHeight;
            public int superSize;
            public int outputWidth;
            public int outputHeight;
            public bool hudHidden;
            public string cameraMode;
            public string cameraPosition;
            public string cameraRotation;
        }
    }
}
