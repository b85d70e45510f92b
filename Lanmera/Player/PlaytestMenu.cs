/*
 * Implements the Escape-key pause menu for client processes. PlaytestMenuState is a small state
 * machine for open or closed, current page and pending confirmation. PlaytestMenu reads keys in
 * Update, draws the page in OnGUI and sends button presses back into that state. Opening registers
 * EscapeMenu with LocalInputModalGate and frees the cursor. Closing hands the cursor back to the
 * camera unless another modal still blocks input. A confirmed quit disconnects, awaits the
 * optional PrepareForQuitAsync hook, then calls Application.Quit whether or not those steps
 * failed.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using IxdaNo;
using Lanmera.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Lanmera.Player
{
    /// <summary>
    /// Once BeginQuit sets IsQuitting, page changes are ignored. Only Open or Close clear it.
    /// </summary>
    public sealed class PlaytestMenuState
    {
        public bool IsOpen { get; private set; }
        public PlaytestMenuPage Page { get; private set; }
        public PlaytestMenuConfirmation Confirmation { get; private set; }
        public bool IsQuitting { get; private set; }
        public bool IsConfirmingQuit => Confirmation == PlaytestMenuConfirmation.Quit;

        /// <summary>
        /// Opening always starts at the Root page with no confirmation pending, even if the menu
        /// was last left on another page.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
            Page = PlaytestMenuPage.Root;
            Confirmation = PlaytestMenuConfirmation.None;
            IsQuitting = false;
        }

        public void Close()
        {
            IsOpen = false;
            Page = PlaytestMenuPage.Root;
            Confirmation = PlaytestMenuConfirmation.None;
            IsQuitting = false;
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Ignored while quitting, so the "Saving" screen cannot be navigated away from.
        /// </summary>
        public void ShowRoot()
        {
            if (IsQuitting)
            {
                return;
            }

            Page = PlaytestMenuPage.Root;
            Confirmation = PlaytestMenuConfirmation.None;
        }

        public void ShowDisplay()
        {
            if (IsQuitting)
            {
                return;
            }

            Page = PlaytestMenuPage.Display;
            Confirmation = PlaytestMenuConfirmation.None;
        }

        public void ShowAiModels()
        {
            if (IsQuitting)
            {
                return;
            }

            Page = PlaytestMenuPage.AiModels;
            Confirmation = PlaytestMenuConfirmation.None;
        }

        /// <summary>
        /// Confirmation requests are not blocked while quitting. BeginQuit fixes Confirmation at
        /// Quit.
        /// </summary>
        public void RequestLeaveMatch()
        {
            Confirmation = PlaytestMenuConfirmation.LeaveMatch;
        }

        public void RequestQuit()
        {
            Confirmation = PlaytestMenuConfirmation.Quit;
        }

        public void CancelConfirmation()
        {
            Confirmation = PlaytestMenuConfirmation.None;
        }

        public void BeginQuit()
        {
            IsQuitting = true;
            Confirmation = PlaytestMenuConfirmation.Quit;
        }
    }

    /// <summary>
    /// Escape-key playtest menu drawn with IMGUI. Opening it suspends local input,
    /// then quit is held until the quit preparation has completed.
    /// </summary>
    public sealed class PlaytestMenu : MonoBehaviour
    {
        /// <summary>
        /// Fixed id passed to GUI.Window so IMGUI treats the window as the same one every frame.
        /// </summary>
        private const int WindowId = 0x5547_4741;
        /// <summary>
        /// Root uses 520×410. The Display and AI pages share the wider 620 width, and MenuRect sets
        /// their heights.
        /// </summary>
        private const float RootWidth = 520f;
        private const float RootHeight = 410f;
        private const float DisplayWidth = 620f;
        private const float DisplayHeight = 440f;
        /// <summary>
        /// Minimum gap kept between the window and each screen edge when the screen is smaller than
        /// the desired size.
        /// </summary>
        private const float ScreenMargin = 24f;

        /// <summary>
        /// Optional hook awaited before Application.Quit. Null skips it, and any exception it
        /// throws is logged and the quit proceeds.
        /// </summary>
        public static Func<Task> PrepareForQuitAsync { get; set; }

        /// <summary>Opens the Camp Chronicle modal.</summary>
        public static Action OpenCampChronicle { get; set; }

        /// <summary>Closes an open Camp Chronicle modal so Esc can restore the menu state.</summary>
        public static Action CloseCampChronicle { get; set; }

        private readonly PlaytestMenuState _state = new PlaytestMenuState();
        private readonly IxdaNo.AiSelectionState _aiSelection =
            new IxdaNo.AiSelectionState();
        /// <summary>
        /// The display choice being edited. It is loaded and applied in Awake, changed by the
        /// toggles, and applied and saved only when Apply is pressed.
        /// </summary>
        private PlaytestDisplaySelection _selection;
        private Rect _windowRect;
        private bool _aiPanelExpanded = true;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Local clients and dedicated servers share one bootstrap path. Let the server
            // own SIGTERM normally; otherwise its graceful command-line shutdown is consumed
            // by this presentation-only menu and the server can be force-killed by the OS.
            MultiplayerBootstrap.EnsureInstalled();
            // Presentation-only scenes also get no menu, besides server processes and processes
            // that already have one.
            if (MultiplayerBootstrap.IsServerProcess ||
                MultiplayerBootstrap.IsPresentationOnlyScene ||
                FindFirstObjectByType<PlaytestMenu>() != null)
            {
                return;
            }

            var root = new GameObject("Playtest Menu");
            DontDestroyOnLoad(root);
            root.AddComponent<PlaytestMenu>();
        }

        private void Awake()
        {
            // Saved display settings take effect at startup even if the menu is never opened.
            _selection = PlaytestDisplaySettings.ApplySavedOrDefault();
            // Sets an initial rect; OnGUI recomputes it before each draw.
            _windowRect = MenuRect();
        }

        private void Update()
        {
            // A bootstrap quit request opens the menu straight onto the quit confirmation. It is
            // checked before the keyboard, so it works even with no keyboard, and it is skipped
            // once quitting has begun.
            if (!_state.IsQuitting && MultiplayerBootstrap.ConsumeQuitRequest())
            {
                _state.Open();
                _state.RequestQuit();
                SetOpen(true);
                return;
            }

            var keyboard = Keyboard.current;
            // Escape does nothing during a quit, so the "Saving" screen stays up until
            // Application.Quit.
            if (_state.IsQuitting || keyboard == null || !keyboard.escapeKey.wasPressedThisFrame)
            {
                return;
            }

            // Voice owns its own Esc request.
            if (LocalInputModalGate.IsActive(LocalInputModal.CommandConsole))
            {
                return;
            }

            // Camp-open Escape must close the Camp modal, not suspend the whole game to this
            // menu underneath it. One press gets one obvious outcome: the narrowest active owner.
            if (LocalInputModalGate.IsActive(LocalInputModal.CampChronicle))
            {
                CloseCampChronicle?.Invoke();
                return;
            }

            // Reaching here means no narrower modal claimed Escape, so the press opens or closes
            // the menu.
            _state.Toggle();
            SetOpen(_state.IsOpen);
        }

        private void SetOpen(bool open)
        {
            // Camera owns cursor lock, but multiple modals may be open at once. Cursor is freed if
            // any higher-priority modal remains (e.g. Camp closing while menu is still open).
            LocalInputModalGate.Set(LocalInputModal.EscapeMenu, open);
            // Opening always frees the cursor, and the modal flag is set before this check.
            if (open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (LocalInputModalGate.IsBlocked)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                // Only when no modal is left does the camera get to relock the cursor.
                CameraModeController.Instance?.RequestCursorLock();
            }
        }

        private void OnGUI()
        {
            // While captures hide the HUD, the menu is not drawn, but it stays open and keeps
            // blocking input.
            if (ContentCaptureState.HudHidden)
            {
                return;
            }

            // If another modal sits above EscapeMenu, the menu is not drawn until that modal
            // closes.
            if (!_state.IsOpen || !LocalInputModalGate.IsTopmost(LocalInputModal.EscapeMenu))
            {
                return;
            }

            // Recomputed every frame, so page changes and window resizes re-center it.
            _windowRect = MenuRect();
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow,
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

            // During a quit, only the waiting message is drawn, so no button can change state.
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

            // The delegate is copied once so the null check and the call use the same value.
            var openChronicle = OpenCampChronicle;
            if (openChronicle != null)
            {
                GUILayout.Space(6f);
                if (GUILayout.Button("Camp Chronicle", GUILayout.Height(34f)))
                {
                    // Closing first releases the EscapeMenu modal, so the chronicle opens as the
                    // only modal instead of underneath the menu.
                    _state.Close();
                    SetOpen(false);
                    openChronicle();
                    return;
                }
            }

            GUILayout.Space(6f);
            if (GUILayout.Button("Display Settings", GUILayout.Height(34f)))
            {
                _state.ShowDisplay();
                return;
            }

            // Not offered in multiplayer. Dev/playtest only.
            if (!MultiplayerBootstrap.IsMultiplayerProcess)
            {
                GUILayout.Space(6f);
                if (GUILayout.Button("AI Models (testing)", GUILayout.Height(34f)))
                {
                    // Syncing before switching pages means the AI page shows the applied models on
                    // its first frame.
                    SyncAiSelectionFromApplied();
                    _state.ShowAiModels();
                    return;
                }
            }

            GUILayout.FlexibleSpace();
            DrawSeparator();
            GUILayout.Space(10f);

            // With nothing pending, only the two request buttons show. Each press sets a
            // confirmation that the next frame draws.
            if (_state.Confirmation == PlaytestMenuConfirmation.None)
            {
                // Only a local-client process is offered a clean disconnect.
                // Quit below is unaffected.
                if (MultiplayerBootstrap.CanLeaveLocalClient &&
                    GUILayout.Button("Leave Match", GUILayout.Height(34f)))
                {
                    _state.RequestLeaveMatch();
                }
                GUILayout.Space(8f);
                if (GUILayout.Button("Quit to Desktop", GUILayout.Height(34f)))
                {
                    _state.RequestQuit();
                }
                return;
            }

            if (_state.Confirmation == PlaytestMenuConfirmation.LeaveMatch)
            {
                GUILayout.Label("Leave this match? Your tribe will idle and you can reconnect.");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Back", GUILayout.Height(34f)))
                {
                    _state.CancelConfirmation();
                }
                if (GUILayout.Button("Yes, leave match", GUILayout.Height(34f)))
                {
                    // If TryLeaveLocalClient returns false, the menu stays open on this
                    // confirmation.
                    if (MultiplayerBootstrap.TryLeaveLocalClient())
                    {
                        _state.Close();
                        SetOpen(false);
                    }
                }
                GUILayout.EndHorizontal();
                return;
            }

            // Reached only when Confirmation is Quit.
            GUILayout.Label("Leave this playtest and quit?");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Back", GUILayout.Height(34f)))
            {
                _state.CancelConfirmation();
            }
            if (GUILayout.Button("Yes, quit", GUILayout.Height(34f)))
            {
                // Confirming starts the async quit. From the next frame the window shows the
                // saving message instead of these buttons.
                QuitAfterSaving();
            }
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
            // Toggles used as radio buttons: the selected one returns true each frame and is
            // harmlessly reassigned. Clicking the other switches mode, and clicking the selected
            // one changes nothing.
            if (GUILayout.Toggle(_selection.Mode == PlaytestDisplayMode.Windowed,
                    "Windowed", GUI.skin.button))
            {
                _selection = _selection.WithMode(PlaytestDisplayMode.Windowed);
            }
            if (GUILayout.Toggle(_selection.Mode == PlaytestDisplayMode.BorderlessFullscreen,
                    "Borderless fullscreen", GUI.skin.button))
            {
                _selection = _selection.WithMode(PlaytestDisplayMode.BorderlessFullscreen);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            GUILayout.Label("Window size (1024×576 minimum supported)");
            // The caller's GUI.enabled is saved and restored after the loop, so only the size
            // buttons are disabled in borderless mode.
            var resolutionAllowed = GUI.enabled;
            GUI.enabled = resolutionAllowed &&
                          _selection.Mode == PlaytestDisplayMode.Windowed;
            GUILayout.BeginHorizontal();
            foreach (var preset in PlaytestDisplaySettings.Presets)
            {
                var label = preset.Width.ToString(CultureInfo.InvariantCulture) + "×" +
                            preset.Height.ToString(CultureInfo.InvariantCulture);
                // Only presets whose width equals the default's 1280 get the "Recommended" tag.
                if (preset.Width == PlaytestDisplaySettings.Default.Width)
                {
                    label += "\nRecommended";
                }
                if (GUILayout.Toggle(_selection.Width == preset.Width &&
                        _selection.Height == preset.Height, label, GUI.skin.button,
                        GUILayout.Height(48f)))
                {
                    _selection = _selection.WithResolution(preset.Width, preset.Height);
                }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = resolutionAllowed;

            GUILayout.Space(10f);
            if (GUILayout.Button("Apply display settings", GUILayout.Height(34f)))
            {
                // Only this button applies or saves. Leaving with Back keeps the edit in
                // _selection without applying it.
                PlaytestDisplaySettings.ApplyAndSave(_selection);
            }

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
            // When Draw returns true, the current selection is published as the session AI config.
            if (AiModelPickerUi.Draw(_aiSelection, ref _aiPanelExpanded,
                    IxdaNo.AiKeyAvailability.Probe))
            {
                IxdaNo.AiModelConfigState.PublishSessionConfig(_aiSelection.ToConfig());
            }

            GUILayout.FlexibleSpace();
            GUILayout.Label("Changes apply on the next voice turn and are marked on the HUD and in telemetry.");
        }

        /// <summary>Keep the radio buttons honest when the menu reopens mid-session.</summary>
        private void SyncAiSelectionFromApplied()
        {
            var applied = IxdaNo.AiModelConfigState.AppliedStack;
            // With no applied stack, the selection is left as it was.
            if (applied == null)
            {
                return;
            }

            // We already hold ownership (the menu opened), so select the applied stack
            // directly rather than racing it through the seed arbitration.
            foreach (var subsystem in IxdaNo.AiSubsystems.All)
            {
                // Each subsystem is set to the id the applied stack reports for it, passing null
                // for the third argument.
                _aiSelection.TrySelect(subsystem, applied.IdFor(subsystem), null);
            }
            // The result is dropped, so syncing triggers no PublishSessionConfig call here.
            _aiSelection.TakeChanged();
        }

        private static void DrawSeparator()
        {
            // Reserves a one-pixel-high, full-width layout rect and draws an empty box as a
            // divider line.
            GUI.Box(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), GUIContent.none);
        }

        /// <summary>
        /// async void because a button press in OnGUI starts it. The IsQuitting check means a
        /// second call returns at once.
        /// </summary>
        private async void QuitAfterSaving()
        {
            if (_state.IsQuitting)
            {
                return;
            }

            _state.BeginQuit();
            try
            {
                // The disconnect is attempted first, and a throw from it is logged without
                // stopping the quit.
                MultiplayerBootstrap.TryLeaveLocalClient();
            }
            catch (Exception exception)
            {
                // Never silently swallow an affirmative quit; a failed disconnect must leave a clear trail.
                Debug.LogWarning("[multiplayer] graceful leave failed during exit: " +
                                 exception.GetType().Name + ": " + exception.Message);
            }

            try
            {
                // The hook is read once into a local before the null check and the await.
                var prepare = PrepareForQuitAsync;
                if (prepare != null)
                {
                    await prepare();
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[telemetry] exit preparation failed; quitting with durable local data: " +
                                 exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                // In finally, so the process quits whether the hook finishes, throws, or is
                // absent.
                Application.Quit();
            }
        }

        /// <summary>
        /// Root is 520×410, Display is 620×440 and AiModels is 620×560, before screen clamping.
        /// </summary>
        private Rect MenuRect()
        {
            var width = _state.Page == PlaytestMenuPage.Root
                ? RootWidth : DisplayWidth;
            var height = _state.Page == PlaytestMenuPage.Root
                ? RootHeight
                : _state.Page == PlaytestMenuPage.AiModels ? 560f : DisplayHeight;
            return CenteredRect(width, height);
        }

        /// <summary>
        /// On an 800×600 screen, Root 520×410 fits within 752×552 and sits at (140, 95). The AI
        /// page's 620×560 becomes 620×552 at (90, 24).
        /// </summary>
        private static Rect CenteredRect(float desiredWidth, float desiredHeight)
        {
            var width = Mathf.Min(desiredWidth,
                Mathf.Max(1f, Screen.width - ScreenMargin * 2f));
            var height = Mathf.Min(desiredHeight,
                Mathf.Max(1f, Screen.height - ScreenMargin * 2f));
            return new Rect(Mathf.Max(0f, (Screen.width - width) * 0.5f),
                Mathf.Max(0f, (Screen.height - height) * 0.5f), width, height);
        }

        private void OnDestroy()
        {
            // Releases the EscapeMenu modal so it cannot keep blocking input after the menu is
            // gone.
            LocalInputModalGate.Set(LocalInputModal.EscapeMenu, false);
        }
    }
}
