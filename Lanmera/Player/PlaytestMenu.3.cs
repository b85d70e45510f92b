/*
 * Puts one persistent pause and playtest overlay on client processes, opened with Escape and drawn
 * with IMGUI as a single window. The window's page (root, display or AI models), its pending
 * confirmation and its quitting flag all live in a shared PlaytestMenuState. Update handles quit
 * requests from the bootstrap and Escape presses, giving way to other local modals. It then flips
 * the state and calls SetOpen, which registers the pause modal with LocalInputModalGate and frees
 * or re-locks the cursor. OnGUI draws only while the menu is open and topmost, and DrawWindow
 * hands off to one page drawer.
 */
using System;
using System.Threading.Tasks;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Tribe;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Lanmera.Player
{
    /// <summary>
    /// Development playtest menu. Drawn with IMGUI; only local controls are paused while the
    /// online match keeps running.
    /// </summary>
    public sealed class PlaytestMenu : MonoBehaviour
    {
        /// <summary>
        /// Constant window id, so IMGUI treats each frame's GUI.Window call as the same window.
        /// </summary>
        private const int WindowId = 1430734657;
        /// <summary>
        /// Desired sizes per page; CenteredRect shrinks them when the screen is too small.
        /// </summary>
        private const float RootWidth = 520f;
        private const float RootHeight = 410f;
        private const float DisplayWidth = 620f;
        private const float DisplayHeight = 440f;
        private const float ScreenMargin = 24f;

        /// <summary>
        /// Holds the open flag, page, confirmation and quitting flag that Update and every page
        /// drawer read and change.
        /// </summary>
        private readonly PlaytestMenuState _state = new PlaytestMenuState();
        /// <summary>
        /// Edited by the AI picker page and seeded from the applied stack each time that page is
        /// opened.
        /// </summary>
        private readonly AiSelectionState _aiSelection = new AiSelectionState();
        private bool _aiPanelExpanded = true;

        /// <summary>
        /// Pending display choice, filled in Awake; the display page changes it, but it only
        /// reaches PlaytestDisplaySettings when Apply is pressed.
        /// </summary>
        private PlaytestDisplaySelection _selection;
        /// <summary>
        /// Rebuilt from the page and screen size on every OnGUI, so the rect GUI.Window returns
        /// lasts only until the next frame.
        /// </summary>
        private Rect _windowRect;

        /// <summary>Playtest-only pre-quit flush (telemetry close).</summary>
        public static Func<Task> PrepareForQuitAsync { get; set; }

        /// <summary>Opens the HUD Camp Chronicle browser.</summary>
        public static Action OpenCampChronicle { get; set; }

        /// <summary>Closes the HUD Camp Chronicle browser.</summary>
        public static Action CloseCampChronicle { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Server processes get no menu, and an existing menu stops a second copy from being
            // made.
            if (MultiplayerBootstrap.IsServerProcess || FindFirstObjectByType<PlaytestMenu>() != null)
                return;

            var go = new GameObject("Playtest Menu");
            // Keeps the menu alive across scene loads, since Install only runs after the first
            // one.
            DontDestroyOnLoad(go);
            go.AddComponent<PlaytestMenu>();
        }

        private void Awake()
        {
            // The returned selection seeds the display page's toggles.
            _selection = PlaytestDisplaySettings.ApplySavedOrDefault();
            _windowRect = MenuRect();
        }

        private void Update()
        {
            // A bootstrap quit request opens the menu with a quit requested instead of toggling
            // it; once quitting has begun, requests are left unconsumed.
            if (!_state.IsQuitting && MultiplayerBootstrap.ConsumeQuitRequest())
            {
                _state.Open();
                _state.RequestQuit();
                SetOpen(open: true);
                return;
            }

            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard exists; Escape is ignored while quitting
            // so the saving notice can't be closed.
            if (_state.IsQuitting || keyboard == null
                || !keyboard.escapeKey.wasPressedThisFrame)
            {
                return;
            }

            // Settings / Camp Chronicle own Escape on the same frame — never open pause underneath.
            if (LocalInputModalGate.IsActive(LocalInputModal.AiSettings))
                return;

            // Escape goes to closing the Camp Chronicle, and the pause menu stays shut.
            if (LocalInputModalGate.IsActive(LocalInputModal.CampChronicle))
            {
                CloseCampChronicle?.Invoke();
                return;
            }

            // The state flips first and SetOpen then mirrors the new open flag into the modal gate
            // and the cursor.
            _state.Toggle();
            SetOpen(_state.IsOpen);
        }

        private void SetOpen(bool open)
        {
            // The gate is updated first, so the IsBlocked check below no longer counts this menu
            // and only reflects other overlays.
            LocalInputModalGate.Set(LocalInputModal.PauseMenu, open);

            if (open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (LocalInputModalGate.IsBlocked)
            {
                // Another overlay may still block the cursor — stay free-look.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                // The cursor goes back to the camera only when no modal blocks input; with no
                // controller instance, nothing is requested.
                CameraModeController.Instance?.RequestCursorLock();
            }
        }

        private void OnGUI()
        {
            // While the HUD is hidden for capture, nothing is drawn, but the menu stays open in
            // its state.
            if (ContentCaptureState.HudHidden)
                return;

            // Keep Pause from rebuilding its IMGUI box while a higher modal is active.
            if (!_state.IsOpen || !LocalInputModalGate.IsTopmost(LocalInputModal.PauseMenu))
                return;

            // Recomputed each frame so the window follows page switches and screen resizes.
            _windowRect = MenuRect();
            _windowRect = GUI.Window(
                WindowId,
                _windowRect,
                DrawWindow,
                _state.Page == PlaytestMenuPage.Display
                    ? "UNCLE LANMERA — DISPLAY SETTINGS"
                    : _state.Page == PlaytestMenuPage.AiModels
                        ? "UNCLE LANMERA — AI MODELS (TESTING)"
                        : "UNCLE LANMERA — PLAYTEST MENU");
        }

        private void DrawWindow(int id)
        {
            GUILayout.Space(8f);
            GUILayout.Label("Local controls are paused. The online match and other tribe keep running.");
            GUILayout.Space(12f);

            // While quitting, only a notice is shown and no buttons, so the quit sequence can't be
            // interrupted or started twice from here.
            if (_state.IsQuitting)
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label("Saving playtest data…");
                GUILayout.FlexibleSpace();
                return;
            }

            if (_state.Page == PlaytestMenuPage.Display)
            {
                DrawDisplayPage();
                return;
            }

            if (_state.Page == PlaytestMenuPage.AiModels)
            {
                DrawAiModelsPage();
                return;
            }

            DrawRootPage();
        }

        private void DrawRootPage()
        {
            if (GUILayout.Button("Resume", GUILayout.Height(38f)))
            {
                _state.Close();
                SetOpen(false);
                return;
            }

            // The hook is read into a local once, so the button's presence and its invocation use
            // the same delegate; with no handler, the button is hidden.
            var chronicle = OpenCampChronicle;
            if (chronicle != null)
            {
                GUILayout.Space(6f);
                if (GUILayout.Button("Camp Chronicle", GUILayout.Height(34f)))
                {
                    // Pause is closed before the Chronicle opens, so the Chronicle's own modal
                    // becomes the only one and the cursor handling above runs first.
                    _state.Close();
                    SetOpen(false);
                    chronicle.Invoke();
                    return;
                }
            }

            GUILayout.Space(6f);
            if (GUILayout.Button("Display Settings", GUILayout.Height(34f)))
            {
                _state.ShowDisplay();
                return;
            }
            // The AI models page is offered only in processes that are not multiplayer.
            if (!MultiplayerBootstrap.IsMultiplayerProcess)
            {
                GUILayout.Space(6f);
                if (GUILayout.Button("AI Models (testing)", GUILayout.Height(34f)))
                {
                    // The selection is seeded from the applied config before the page is shown, so
                    // the picker starts on what is in effect.
                    SyncAiSelectionFromApplied();
                    _state.ShowAiModels();
                    return;
                }
            }

            // Leave + quit live at the bottom so the arrangement reads as neutral local controls,
            // without making leaving the loudest thing on the menu.
            GUILayout.FlexibleSpace();
            DrawSeparator();
            GUILayout.Space(10f);
            // With no confirmation pending, the Leave and Quit buttons only set a confirmation;
            // the next frame draws its prompt in their place.
            if (_state.Confirmation == PlaytestMenuConfirmation.None)
            {
                // The && short-circuits, so the Leave button isn't even drawn when the bootstrap
                // says leaving isn't possible.
                if (MultiplayerBootstrap.CanLeaveLocalClient
                    && GUILayout.Button("Leave Match", GUILayout.Height(34f)))
                {
                    _state.RequestLeaveMatch();
                }
                GUILayout.Space(8f);
                if (GUILayout.Button("Quit to Desktop", GUILayout.Height(34f)))
                    _state.RequestQuit();

                return;
            }

            if (_state.Confirmation == PlaytestMenuConfirmation.LeaveMatch)
            {
                GUILayout.Label("Leave this match? Your tribe will idle and you can reconnect.");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Back", GUILayout.Height(34f)))
                    _state.CancelConfirmation();

                // The menu closes only when TryLeaveLocalClient returns true; otherwise the prompt
                // stays up.
                if (GUILayout.Button("Yes, leave match", GUILayout.Height(34f))
                    && MultiplayerBootstrap.TryLeaveLocalClient())
                {
                    _state.Close();
                    SetOpen(false);
                }
                GUILayout.EndHorizontal();
                return;
            }

            // Any confirmation other than None or LeaveMatch reaches the quit prompt.
            GUILayout.Label("Leave this playtest and quit?");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Back", GUILayout.Height(34f)))
                _state.CancelConfirmation();

            if (GUILayout.Button("Yes, quit", GUILayout.Height(34f)))
                QuitAfterSaving();
            GUILayout.EndHorizontal();
        }

        private void DrawDisplayPage()
        {
            if (GUILayout.Button("← Back", GUILayout.Height(34f)))
            {
                _state.ShowRoot();
                return;
            }

            GUILayout.Space(12f);
            GUILayout.Label("Display mode");

            GUILayout.BeginHorizontal();
            // Button-styled toggles act like radio buttons: the selected one returns true each
            // frame, and reassigning the same mode is harmless.
            if (GUILayout.Toggle(_selection.Mode == PlaytestDisplayMode.Windowed, "Windowed", GUI.skin.button))
                _selection = _selection.WithMode(PlaytestDisplayMode.Windowed);
            if (GUILayout.Toggle(_selection.Mode == PlaytestDisplayMode.BorderlessFullscreen, "Borderless fullscreen", GUI.skin.button))
                _selection = _selection.WithMode(PlaytestDisplayMode.BorderlessFullscreen);
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            GUILayout.Label("Window size (1024×576 minimum supported)");
            var previousEnabled = GUI.enabled;
            // Size presets are greyed out unless windowed, and the caller's GUI.enabled is put
            // back afterwards.
            GUI.enabled = previousEnabled && _selection.Mode == PlaytestDisplayMode.Windowed;
            GUILayout.BeginHorizontal();
            foreach (var preset in PlaytestDisplaySettings.Presets)
            {
                var label = $"{preset.Width}×{preset.Height}";
                // Only width is compared with the default, so any preset sharing the default width
                // is labelled Recommended.
                if (preset.Width == PlaytestDisplaySettings.Default.Width)
                    label += "\nRecommended";

                // A preset shows as selected only when both width and height match the pending
                // selection.
                var selected = _selection.Width == preset.Width && _selection.Height == preset.Height;
                if (GUILayout.Toggle(selected, label, GUI.skin.button, GUILayout.Height(48f)))
                    _selection = _selection.WithResolution(preset.Width, preset.Height);
            }
            GUILayout.EndHorizontal();
            GUI.enabled = previousEnabled;

            GUILayout.Space(10f);
            if (GUILayout.Button("Apply display settings", GUILayout.Height(34f)))
                PlaytestDisplaySettings.ApplyAndSave(_selection);

            GUILayout.FlexibleSpace();
            GUILayout.Label("Changes apply immediately and are saved for the next launch.");
        }

        private void DrawAiModelsPage()
        {
            if (GUILayout.Button("← Back", GUILayout.Height(34f)))
            {
                _state.ShowRoot();
                return;
            }

            GUILayout.Space(8f);
            // A session config is published only on frames where Draw returns true.
            if (AiModelPickerUi.Draw(_aiSelection, ref _aiPanelExpanded, AiKeyAvailability.Probe))
                AiModelConfigState.PublishSessionConfig(_aiSelection.ToConfig());

            GUILayout.FlexibleSpace();
            GUILayout.Label("Changes apply on the next voice turn and are marked on the HUD and in telemetry.");
        }

        private void SyncAiSelectionFromApplied()
        {
            var applied = AiModelConfigState.AppliedStack;
            // With no applied stack, the selection keeps whatever it held before.
            if (applied == null)
                return;
            foreach (var subsystem in AiSubsystems.All)
                _aiSelection.TrySelect(subsystem, applied.IdFor(subsystem), null);
            // Discards the change record produced by the seeding above, so it isn't taken for a
            // user edit.
            _aiSelection.TakeChanged();
        }

        private static void DrawSeparator()
            => GUI.Box(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), GUIContent.none);

        private async void QuitAfterSaving()
        {
            // Guards against a second call while the first is still awaiting.
            if (_state.IsQuitting) return;
            _state.BeginQuit();

            // A failed leave is only logged, so quitting continues to the flush.
            try { MultiplayerBootstrap.TryLeaveLocalClient(); }
            catch (Exception ex)
            {
                Debug.LogWarning($"[multiplayer] graceful leave failed during exit: {ex.GetType().Name}: {ex.Message}");
            }

            try
            {
                var flush = PrepareForQuitAsync;
                // With no flush hook set, this is skipped and quitting goes straight on.
                if (flush != null) await flush();
            }
            catch (Exception ex)
            {
                // Must never wedge quit.
                Debug.LogWarning($"[telemetry] exit preparation failed; quitting with durable local data: {ex.GetType().Name}: {ex.Message}");
            }

            // Reached whether the leave or the flush threw, because both failures are caught and
            // logged.
            Application.Quit();
        }

        /// <summary>
        /// Size the menu around its content, clamped to the actual window/screen. The Display
        /// page carries a preset row, so it needs more room than the Root page — use a separate
        /// desired size per page so the window never overflows the screen.
        /// </summary>
        private Rect MenuRect()
        {
            // Root uses the root width, and both other pages use DisplayWidth; heights are 410 for
            // root, 560 for AI models and 440 for display.
            var desiredWidth = _state.Page == PlaytestMenuPage.Root ? RootWidth : DisplayWidth;
            var desiredHeight = _state.Page == PlaytestMenuPage.Root
                ? RootHeight
                : _state.Page == PlaytestMenuPage.AiModels ? 560f : DisplayHeight;
            return CenteredRect(desiredWidth, desiredHeight);
        }

        private static Rect CenteredRect(float desiredWidth, float desiredHeight)
        {
            // On a 1280×720 screen the AI models page gets width min(620, 1232) = 620 and height
            // min(560, 672) = 560, placed at (330, 80); on a 500-wide screen the width becomes 452
            // at x = 24.
            var width = Mathf.Min(desiredWidth, Mathf.Max(1f, Screen.width - ScreenMargin * 2f));
            var height = Mathf.Min(desiredHeight, Mathf.Max(1f, Screen.height - ScreenMargin * 2f));
            // Max(1f, …) above keeps the size positive on screens smaller than the margins, and
            // Max(0f, …) here keeps the origin from going negative.
            return new Rect(Mathf.Max(0f, (Screen.width - width) * 0.5f), Mathf.Max(0f, (Screen.height - height) * 0.5f), width, height);
        }

        private void OnDestroy()
        {
            // Clears the pause modal on destruction so the gate isn't left blocked by a menu that
            // no longer exists.
            LocalInputModalGate.Set(LocalInputModal.PauseMenu, isOpen: false);
        }
    }
}
