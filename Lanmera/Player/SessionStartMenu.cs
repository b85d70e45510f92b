/*
 * Decides after the first scene loads whether a session-start chooser is needed and, when it is,
 * hosts an IMGUI modal that commits Single Player or Multiplayer. Install resolves launch inputs
 * through SessionStartPlanner and SessionStartGate, and commits the mode directly when no menu is
 * required. Otherwise OnGUI draws the window while Update drives the online solo flow: Begin
 * starts the flow, Update creates an allocator request, feeds its result back, and connects once
 * the flow reaches ReadyToConnect. A live level probe and an on-demand preflight feed a gate that
 * can require a second Start press, and mic capture is stopped before any commit. OnDestroy
 * releases the allocator request, the probe and the modal flag.
 */
using System;
using System.Linq;
using IxdaNo;
using Lanmera.Networking;
using UnityEngine;
using VoiceEngine;
using VoiceEngine.Speech;

namespace Lanmera.Player
{
    // The first screen a player sees in a built game: pick how you want to play.
    //
    // Single Player asks the solo allocator for a server ticket and joins that island as one chief.
    // Multiplayer starts a client connection and joins the playtest server.
    public sealed class SessionStartMenu : MonoBehaviour
    {
        // Key of the Editor preference that would skip this menu and begin Single Player.
        public const string EditorAutoStartPrefKey = "Lanmera.SessionStart.AutoStartSinglePlayerInEditor";

        /// <summary>
        /// AI model choices edited by AiModelPickerUi; turned into a config and published when
        /// Single Player is started.
        /// </summary>
        readonly AiSelectionState _aiSelection = new AiSelectionState();
        /// <summary>
        /// Holds the second-press "start anyway" confirmation; reset after each preflight and when
        /// live speech clears a blocking report.
        /// </summary>
        readonly MicStartGate _micGate = new MicStartGate();

        /// <summary>
        /// Shared session-start state, assigned by Install or taken from SessionStartGate.State in
        /// Awake.
        /// </summary>
        SessionStartState _state;
        bool _aiPanelExpanded;
        /// <summary>
        /// Recomputed from the layout on every OnGUI pass, so a dragged position does not persist.
        /// </summary>
        Rect _windowRect;
        Vector2 _scroll;

        MicPreflightReport _micReport;        // null = no snapshot yet (idle, or a check queued mid-run).
        /// <summary>
        /// Null while stopped; created by RestartMicProbe and disposed by StopMicCapture.
        /// </summary>
        MicLevelProbe _micProbe;
        bool _micBusy;                        // a preflight run in flight; drives the "checking" state.
        bool _micTested;                      // a run has been started, so the item has actually been checked.
        bool _micHeardLive;                   // this dialog heard real speech, from its own live level.
        // Cached hardware presence: read once in Awake and refreshed after every preflight run.
        bool _hasMicDevice = true;
        /// <summary>
        /// Set when a mode is committed or the component is destroyed; it stops Update, probe
        /// restarts and a late preflight result from touching the menu.
        /// </summary>
        bool _closing;

        // The online solo flow's pieces. The allocator client's lifetime is this component's.
        OnlineSoloConfig _onlineSoloConfig;
        /// <summary>
        /// Created lazily on the first online Single Player start and reused on later presses.
        /// </summary>
        SoloSessionFlow _soloFlow;
        /// <summary>
        /// At most one request in flight: created by Update while the flow is Allocating and
        /// disposed as soon as its result is read.
        /// </summary>
        SoloAllocatorClient _soloAllocator;
        /// <summary>
        /// Kept only when the resolved result put the flow into ReadyToConnect; null otherwise.
        /// </summary>
        SoloAllocatorResult _soloTicket;
        /// <summary>
        /// Makes the connect step run at most once per Begin and stops Update from overwriting a
        /// connect failure message with the flow's status line; cleared by
        /// BeginOnlineSoloAllocation.
        /// </summary>
        bool _soloConnectAttempted;

        // Off in this build.
        static bool EditorAutoStartEnabled
        {
            // The getter returns false, so Install never feeds an editor auto-start request into
            // the planner.
            get => false;
        }

        /// <summary>
        /// Stores nothing; the preference key is not read or written here.
        /// </summary>
        static void SetEditorAutoStart(bool enabled)
        {
        }

        // Fires once, at the moment a mode is committed.
        public static event Action<SessionStartMode, SessionStartBypass> ModeCommitted;

        // The menu exists only when the launch inputs have not already decided the mode.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Called before the process-kind checks below, which read MultiplayerBootstrap.
            MultiplayerBootstrap.EnsureInstalled();
            if (MultiplayerBootstrap.IsServerProcess)
            {
                // No session chooser on a headless process.
                return;
            }
            // Predict what the session will start as from the inputs held at launch.
            var inputs = new SessionStartInputs(
                isDedicatedServer: false,
                autoJoin: MultiplayerBootstrap.IsMultiplayerProcess,
                commandLineSinglePlayer: SessionStartPlanner.HasSinglePlayerFlag(System.Environment.GetCommandLineArgs()),
                autoStartEnvironmentValue: System.Environment.GetEnvironmentVariable("LANMERA_AUTOSTART"),
                editorAutoStartSinglePlayer: EditorAutoStartEnabled);
            // The plan decides the mode; Install publishes the matching state through the gate,
            // which Awake falls back to.
            var startPlan = SessionStartPlanner.Resolve(inputs);
            var state = SessionStartGate.Install(startPlan);

            // WHY: the packaged build has no local simulation to fall through to. Keep the player at the
            // menu so a server-authored session can be selected.
            if (startPlan.Mode == SessionStartMode.SinglePlayer && !Application.isEditor)
            {
                Debug.LogWarning("[session] single-player bypass flags no longer run a local sim in builds; " +
                                 "showing the session menu.");
                // The gate is reinstalled with the replacement plan so its state no longer carries
                // the single-player bypass.
                startPlan = SessionStartPlan.Menu();
                state = SessionStartGate.Install(startPlan);
            }

            // Mode already decided: commit it and run a microphone preflight without the menu.
            if (!startPlan.RequiresMenu)
            {
                // Uses the default startLocalSinglePlayer of true, so a pre-decided Single Player
                // goes on to the local authority check.
                ApplyResolvedMode(state);
                // The returned task is not awaited; the preflight proceeds on its own.
                MicPreflight.Run(2f);
                return;
            }

            // Keeps a second menu from being created if one already exists.
            if (FindFirstObjectByType<SessionStartMenu>() != null) return;

            // DontDestroyOnLoad keeps the menu through scene loads until Begin or
            // StartAllocatedSoloSession destroys it.
            var host = new GameObject("Session Start Menu");
            DontDestroyOnLoad(host);
            // Awake runs inside AddComponent on this active object, so it executes before this
            // assignment and gets its state from SessionStartGate.State, which Install has just
            // set.
            host.AddComponent<SessionStartMenu>()._state = state;
        }

        void Awake()
        {
            if (_state == null) _state = SessionStartGate.State;
            _windowRect = MenuRect();
            // Registers the SessionStart modal and frees the cursor when the menu opens.
            SetMenuVisible(_state.IsMenuOpen);
            // Single cached read of hardware presence.
            _hasMicDevice = MicPreflight.HasDevice;
            // Returns early when the menu is not open, so no capture starts for a closed menu.
            RestartMicProbe();
        }

        void Update()
        {
            // Nothing to drive until Begin has created the flow, and nothing after the menu
            // commits.
            if (_soloFlow == null || _closing) return;

            // Real time, so flow timing ignores Time.timeScale.
            var now = Time.realtimeSinceStartupAsDouble;
            _soloFlow.Tick(now);

            // A new request starts whenever the flow is Allocating with none in flight, so a null
            // result or a flow that returns to Allocating gets another request on a later frame.
            if (_soloFlow.State == SoloSessionFlowState.Allocating)
            {
                if (_soloAllocator == null) StartSoloAllocation();
                if (_soloAllocator != null && _soloAllocator.IsDone) ResolveSoloAllocation(now);
            }

            // While no connect has been tried, the status text mirrors the flow each frame.
            if (_soloFlow.State == SoloSessionFlowState.ReadyToConnect && !_soloConnectAttempted)
                StartAllocatedSoloSession();
            else if (!_soloConnectAttempted)
                _status = _soloFlow.StatusLine;
        }

        void OnGUI()
        {
            // WHY: the screenshot agent captures the game, not the dialog.
            if (ContentCaptureState.HudHidden) return;
            if (_state == null || !_state.IsMenuOpen) return;

            // Draw only while this menu is the topmost local modal.
            if (!LocalInputModalGate.IsTopmost(LocalInputModal.SessionStart)) return;

            // Dims the whole screen to 78% black behind the window.
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.78f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oldColor;

            var layout = CurrentLayout();
            // Scales design-space coordinates to pixels about the layout origin; MenuRect is
            // computed in that same design space.
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(new Vector3(layout.PixelOriginX, layout.PixelOriginY, 0f),
                                       Quaternion.identity,
                                       new Vector3(layout.Scale, layout.Scale, 1f));
            _windowRect = MenuRect(layout);
            // The fixed WindowId lets IMGUI treat the window as the same one across frames.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow, "UNCLE LANMERA - START SESSION");
            GUI.matrix = oldMatrix;
        }

        void DrawWindow(int id)
        {
            // WHY: GUI.Button reports Return only through Event.current.
            var current = Event.current;
            // Read before any control runs so Enter can trigger Start at the bottom; Use()
            // consumes the key so no other control acts on it.
            var submitPressed = IsSubmitKey(current);
            if (submitPressed) Event.current.Use();

            GUILayout.Space(12f);
            GUILayout.Label("START SESSION", TitleStyle());
            GUILayout.Label("Lead your tribe through the first night. Choose a mode, then Start.", SubtitleStyle());
            GUILayout.Space(10f);

            // Scroll area gets the window height minus 210 for title and buttons, floored at 140:
            // a 500-high window gives 290, a 300-high one gives 140.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(Mathf.Max(140f, _windowRect.height - 210f)));

            // MultiplayerJoin maps to row 1; every other mode shows as row 0, Single Player.
            var currentIndex = _state.HighlightedChoice == SessionStartMode.MultiplayerJoin ? 1 : 0;
            var newIndex = GUILayout.SelectionGrid(currentIndex, new[] { "Single Player", "Join Multiplayer Session" }, 1, ChoiceStyle(), GUILayout.Height(96f));
            if (newIndex != currentIndex)
                _state.Highlight(newIndex == 1 ? SessionStartMode.MultiplayerJoin : SessionStartMode.SinglePlayer);

            GUILayout.Space(6f);
            GUILayout.Label(
                _state.HighlightedChoice == SessionStartMode.MultiplayerJoin
                    ? "Take one tribe on the shared island against the other chiefs. The next screen asks for the server, invite code, and session size."
                    : "The whole island is yours: your five hominids, the FirstNight scenario, and the day/night clock.",
                SubtitleStyle());

            GUILayout.Space(8f);
            // The flag is passed by ref so the picker can expand or collapse its own panel.
            AiModelPickerUi.Draw(_aiSelection, ref _aiPanelExpanded, AiKeyAvailability.Probe);

            GUILayout.Space(8f);
            DrawMicSection();

            GUILayout.Space(10f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label("STATUS", StatusHeadingStyle());
            GUILayout.Label(_status, StatusStyle());
            GUILayout.EndVertical();

            GUILayout.EndScrollView();

            GUILayout.FlexibleSpace();
            DrawSeparator();

            var busy = IsOnlineSoloBusy;
            // Never asks for confirmation while a check is running; the label checks busy, then a
            // pending confirmation, then a mic problem.
            var needsConfirm = !_micBusy && MicStartGate.BlocksStart(
                _micReport != null && _micReport.IsBlocking, _micTested, _micHeardLive);
            var label = busy ? "Finding island..."
                      : _micGate.ConfirmPending ? "Start Anyway — Without Voice"
                      : needsConfirm ? "Start (mic problem)"
                      : "Start";
            var oldColor = GUI.color;
            // Tints the Start button orange while a mic problem would block start.
            if (needsConfirm && !busy) GUI.color = new Color(1f, 0.62f, 0.48f);
            var oldEnabled = GUI.enabled;
            // Disabled while the solo flow is Allocating or in Backoff; the !busy test below also
            // drops Enter in that case.
            GUI.enabled = oldEnabled && !busy;
            var clicked = GUILayout.Button(label, PrimaryButtonStyle(), GUILayout.Height(42f));
            GUI.enabled = oldEnabled;
            GUI.color = oldColor;
            if (!busy && (clicked || submitPressed)) Begin(_state.HighlightedChoice);

            if (GUILayout.Button("Quit to Desktop", GUILayout.Height(34f)))
                MultiplayerBootstrap.RequestQuit();
        }

        /// <summary>
        /// Commits the highlighted mode after mic gating; online Single Player only starts
        /// allocation and returns, leaving Update to finish, while the other successful paths close
        /// and destroy the menu.
        /// </summary>
        void Begin(SessionStartMode mode)
        {
            // The mic check is async; starting now would commit a choice against the early snapshot. Ask again once it lands.
            if (_micBusy)
            {
                _status = "Mic check is running — one moment, then press Start again.";
                return;
            }

            // A blocking mic result needs a second press to start without voice.
            if (!_micGate.RequestStart(MicStartGate.BlocksStart(
                    _micReport != null && _micReport.IsBlocking, _micTested, _micHeardLive)))
            {
                _status = "Lanmera cannot hear you, chief — start anyway? Press the button again to begin without voice.";
                return;
            }

            if (mode == SessionStartMode.SinglePlayer)
            {
                // Published before branching, so both the online and the editor path carry the
                // selection.
                AiModelConfigState.PublishSessionConfig(_aiSelection.ToConfig());

                // Resolved once and cached; StartSoloAllocation and StartAllocatedSoloSession read
                // the URL and token from it.
                _onlineSoloConfig ??= OnlineSoloConfig.ResolveForProcess();
                if (_onlineSoloConfig.Enabled)
                {
                    // The menu stays open; Update carries the allocation forward.
                    BeginOnlineSoloAllocation();
                    return;
                }

                // A build with no solo-server configuration cannot reach a solo ticket. Refuse with a visible cause.
                if (!Application.isEditor)
                {
                    _status = "Online play is not configured in this build, so Single Player is unavailable. " +
                              "Join a multiplayer session, or update the game.";
                    return;
                }

                // Stop our own mic monitor BEFORE committing.
                StopMicCapture();
                // If the state refuses the choice, Begin returns before ApplyResolvedMode and the
                // menu stays.
                if (!_state.ChooseSinglePlayer()) return;
            }
            else
            {
                StopMicCapture();
                // Networking is started before the state is committed, so a failure leaves the
                // menu usable with its probe restarted.
                if (!MultiplayerBootstrap.StartMultiplayerClient())
                {
                    _status = "Could not start multiplayer networking. Check the logs, or restart and choose Single Player.";
                    RestartMicProbe();
                    return;
                }
                if (!_state.ChooseMultiplayer()) return;
            }

            // Set before Destroy so Update and a pending preflight continuation stop acting.
            _closing = true;
            ApplyResolvedMode(_state);
            SetMenuVisible(false);
            Destroy(gameObject);
        }

        /// <summary>
        /// Logs and raises ModeCommitted for every mode; only Single Player with
        /// startLocalSinglePlayer true goes on to start a local authority session.
        /// </summary>
        static void ApplyResolvedMode(SessionStartState state, bool startLocalSinglePlayer = true)
        {
            Debug.Log(state.LogLine);
            ModeCommitted?.Invoke(state.Mode, state.Bypass);
            if (state.Mode != SessionStartMode.SinglePlayer || !startLocalSinglePlayer) return;
            // Without the harness policy allowing it there is no local path, so the commit ends
            // with an error log.
            if (!LocalSessionPolicy.UseLocalAuthorityHarness(state.Bypass, Application.isEditor))
            {
                Debug.LogError("[session] no runnable Single Player path: the local simulation was removed with " +
                               "issue #53 and this process selected neither the online solo flow nor the editor harness.");
                return;
            }

            // A true return means the local session started; false means the process refused it.
            if (MultiplayerBootstrap.StartLocalSoloSession()) return;
            Debug.LogError("[session] local authority session was refused; the process already runs another session mode.");
        }

        // True while the online solo flow is still looking for an island.
        bool IsOnlineSoloBusy => _soloFlow != null
            && (_soloFlow.State == SoloSessionFlowState.Allocating
                || _soloFlow.State == SoloSessionFlowState.Backoff);

        /// <summary>
        /// Clears any earlier request, ticket and connect flag so a retry starts clean, while the
        /// flow object itself is reused.
        /// </summary>
        void BeginOnlineSoloAllocation()
        {
            _soloAllocator?.Dispose();
            _soloAllocator = null;
            _soloTicket = null;
            _soloConnectAttempted = false;

            _soloFlow ??= new SoloSessionFlow();
            _soloFlow.Begin(Time.realtimeSinceStartupAsDouble);
            _status = _soloFlow.StatusLine;
        }

        void StartSoloAllocation()
        {
            _soloAllocator = new SoloAllocatorClient();
            // Sends the protocol and build versions along with the configured URL and token.
            _soloAllocator.Start(_onlineSoloConfig.AllocatorUrl, _onlineSoloConfig.Token,
                MultiplayerConfiguration.CurrentProtocolVersion, BuildIdentity.CurrentBuildVersion);
        }

        void ResolveSoloAllocation(double nowSeconds)
        {
            var result = _soloAllocator.Result;
            // Disposed right after its result is read; a null result reaches no flow state, so the
            // flow stays Allocating and Update sends a new request.
            _soloAllocator.Dispose();
            _soloAllocator = null;
            if (result == null) return;

            Debug.Log($"[session] solo allocation outcome={result.Outcome}: {result.Detail}");
            // Passes both the realtime clock used by the flow and Unix wall-clock seconds, the
            // scale ExpiresAtEpochSeconds is given in.
            _soloFlow.AllocationResolved(result.Outcome, result.RetryAfterSeconds, result.ExpiresAtEpochSeconds,
                nowSeconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            // Any outcome other than ReadyToConnect drops the result.
            _soloTicket = _soloFlow.State == SoloSessionFlowState.ReadyToConnect ? result : null;
        }

        void StartAllocatedSoloSession()
        {
            // Set first so a failed connect is not retried every frame; pressing Start again goes
            // through BeginOnlineSoloAllocation, which clears it.
            _soloConnectAttempted = true;
            StopMicCapture();

            // A missing ticket is treated the same as a refused client start.
            if (_soloTicket == null
                || !MultiplayerBootstrap.StartOnlineSoloClient(_soloTicket.Address, _soloTicket.Port,
                    _soloTicket.JoinCode, _onlineSoloConfig.AllocatorUrl, _onlineSoloConfig.Token,
                    _soloTicket.TicketId, _soloTicket.ExpiresAtEpochSeconds))
            {
                _status = "Could not start the online solo connection. Check the logs and press Start to retry.";
                RestartMicProbe();
                return;
            }

            // The client is already started here; a refused commit leaves the menu open with a
            // restart message.
            if (!_state.ChooseSinglePlayer())
            {
                _status = "Could not commit the online solo session. Restart Uncle Lanmera.";
                return;
            }

            // False because the online client is already running, so no local session is started
            // on top of it.
            ApplyResolvedMode(_state, false);
            Debug.Log("[session] single-player online solo; " +
                      $"endpoint={_soloTicket.Address}:{_soloTicket.Port}");

            // The probe was stopped above, so this call finds it null and does nothing unless it
            // was restarted in between.
            StopMicCapture();
            _closing = true;
            SetMenuVisible(false);
            Destroy(gameObject);
        }

        /// <summary>
        /// On hide, the cursor stays free if another local modal still blocks input; otherwise the
        /// camera controller is asked to lock it.
        /// </summary>
        void SetMenuVisible(bool visible)
        {
            LocalInputModalGate.Set(LocalInputModal.SessionStart, visible);
            if (visible)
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
                CameraModeController.Instance?.RequestCursorLock();
            }
        }

        // Runs a microphone preflight on the player's request and restarts the live level bar afterwards.
        async void RunMicPreflight()
        {
            // Ignores the request while a run is in flight or after the menu has committed.
            if (_micBusy || _closing) return;
            _micBusy = true;
            // Marks the item as checked and drops earlier speech so the fresh verdict is not
            // overridden by old input.
            _micTested = true;
            _micHeardLive = false;
            // The live probe stays stopped for the whole run and restarts only after the report
            // lands.
            StopMicCapture();
            var preflightTask = MicPreflight.Run(2f);
            var report = await preflightTask;
            // Unity's destroyed-object check; after destruction nothing is stored and no probe
            // restarts.
            if (this == null || _closing) return;
            _micReport = report;
            _hasMicDevice = report.HasDevice;
            _micBusy = false;
            // A confirmation armed against the previous report does not carry over to the new one.
            _micGate.Reset();
            RestartMicProbe();
        }

        // Restart the live level bar only while the menu is actually open.
        void RestartMicProbe()
        {
            // Skips the restart while closing, while a preflight runs, or when the menu is closed.
            if (_closing || _micBusy || _state == null || !_state.IsMenuOpen) return;
            _micProbe ??= new MicLevelProbe();
            _micProbe.Start();
        }
        void StopMicCapture()
        {
            _micProbe?.Dispose();
            _micProbe = null;
        }

        // Live input-level bar, status line and hint for the microphone.
        void DrawMicSection()
        {
            // Zero when no probe is running, which also shows an empty bar.
            var live = _micProbe != null && _micProbe.IsRunning ? _micProbe.Level : 0f;
            // "This session heard me" is a latch taken only from live local input.
            if (!_micBusy && live >= 0.024f)
            {
                _micHeardLive = true;
                // Drops a pending "start anyway" once speech is heard despite a blocking report.
                if (_micReport != null && _micReport.IsBlocking) _micGate.Reset();
            }

            var model = MicModel();
            GUILayout.BeginVertical(GUI.skin.box);
            // Test the microphone in its own row so the button cannot crash into the label.
            GUILayout.BeginHorizontal();
            GUILayout.Label("MICROPHONE", StatusHeadingStyle());
            GUILayout.FlexibleSpace();
            var oldEnabled = GUI.enabled;
            // Disabled during a check and while the online solo flow is busy.
            GUI.enabled = oldEnabled && !_micBusy && !IsOnlineSoloBusy;
            if (GUILayout.Button("Test mic", GUILayout.Width(86f))) RunMicPreflight();
            GUI.enabled = oldEnabled;
            GUILayout.EndHorizontal();
            GUILayout.Label(model.StatusLine, MicStatusStyle(model.Severity));
            if (model.Hint != null) GUILayout.Label(model.Hint, StatusStyle());
            DrawMicLevelBar(live);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Priority: checking, then the report unless it is blocking and speech was heard, then
        /// heard, then no device, then idle; a blocking report plus live speech yields Heard with
        /// the report's device name.
        /// </summary>
        MicStatusModel MicModel()
        {
            if (_micBusy) return MicPreflightUi.Checking();
            // Live speech overrides a blocking report; otherwise the report decides.
            if (_micReport != null && (!_micHeardLive || !_micReport.IsBlocking))
                return MicPreflightUi.Compose(_micReport.Verdict, _micReport.DeviceName, _micReport.Detail,
                    IsMacOs);
            if (_micHeardLive)
                return MicPreflightUi.Heard(_micReport?.DeviceName
                    ?? MicPreflight.DefaultDeviceName);
            // Before the first verdict, the cached hardware presence is the fallback.
            if (!_hasMicDevice) return MicPreflightUi.Compose(MicSignalVerdict.NoDevice, null, null, IsMacOs);
            return MicPreflightUi.Idle();
        }

        static void DrawMicLevelBar(float level)
        {
            // Full-width strip 10 units tall; the fill is width times the clamped level, so 0.5 on
            // a 300-wide strip fills 150.
            var r = GUILayoutUtility.GetRect(1f, 10f, GUILayout.ExpandWidth(true));
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0.55f, 0.95f, 0.55f, 0.9f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(level), r.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        static GUIStyle MicStatusStyle(MicUiSeverity severity)
        {
            // Builds a new style on every call, as the other style helpers do.
            var style = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, wordWrap = true };
            style.normal.textColor = severity switch
            {
                MicUiSeverity.Ok => new Color(0.55f, 0.9f, 0.55f),
                MicUiSeverity.Checking => new Color(0.99f, 0.75f, 0.3f),
                MicUiSeverity.Blocking => new Color(0.95f, 0.42f, 0.36f),
                _ => new Color(0.78f, 0.76f, 0.7f) // Idle: the neutral cream the menu uses elsewhere.
            };
            return style;
        }

        static bool IsMacOs => Application.platform == RuntimePlatform.OSXPlayer
                                || Application.platform == RuntimePlatform.OSXEditor;

        void OnDestroy()
        {
            // Set first so a pending preflight continuation sees it and returns.
            _closing = true;

            // The menu owns the solo allocation request; cancel it so nothing outlives this component.
            _soloAllocator?.Dispose();
            _soloAllocator = null;

            StopMicCapture();
            // Clears the modal flag even when the menu is destroyed without going through
            // SetMenuVisible(false).
            LocalInputModalGate.Set(LocalInputModal.SessionStart, false);
        }

        static void DrawSeparator()
        {
            GUILayout.Space(6f);
            GUI.Box(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), GUIContent.none);
            GUILayout.Space(6f);
        }

        static bool IsSubmitKey(Event current)
        {
            // Both Return and keypad Enter count, and only on KeyDown.
            return current != null && current.type == EventType.KeyDown
                && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
        }

        Rect MenuRect() => MenuRect(CurrentLayout());

        static Rect MenuRect(PlaytestUiLayout layout)
        {
            // Clamps the design panel to the viewport less a 32-unit margin and centres it: an
            // 800x600 viewport with a 640x720 panel gives 640x568 at (80, 16).
            var designRect = layout.ModalPanel;
            var width = Mathf.Min(designRect.Width, layout.Viewport.Width - 32f);
            var height = Mathf.Min(designRect.Height, layout.Viewport.Height - 32f);
            return new Rect((layout.Viewport.Width - width) * 0.5f,
                            (layout.Viewport.Height - height) * 0.5f,
                            width,
                            height);
        }

        static PlaytestUiLayout CurrentLayout()
        {
            var safe = Screen.safeArea;
            // Screen.safeArea measures from the bottom-left, so its top inset is Screen.height
            // minus yMax: 1080 high with yMax 1040 gives 40.
            return PlaytestUiLayout.Calculate(Screen.width,
                                              Screen.height,
                                              new PlaytestUiRect(safe.x,
                                                             Screen.height - safe.yMax,
                                                             safe.width,
                                                             safe.height));
        }

        static GUIStyle TitleStyle() => new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 24, normal = { textColor = new Color(0.96f, 0.79f, 0.40f) } };
        static GUIStyle SubtitleStyle() => new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 13, wordWrap = true, normal = { textColor = new Color(0.78f, 0.76f, 0.70f) } };
        static GUIStyle ChoiceStyle() => new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold, fontSize = 15 };
        static GUIStyle PrimaryButtonStyle() => new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold, fontSize = 15 };
        static GUIStyle StatusHeadingStyle() => new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 11, normal = { textColor = new Color(0.96f, 0.79f, 0.40f) } };
        static GUIStyle StatusStyle() => new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, normal = { textColor = new Color(0.82f, 0.80f, 0.74f) } };

        const int WindowId = 1430734661;

        /// <summary>
        /// Initial text; Update replaces it with the flow's status line once online solo starts.
        /// </summary>
        string _status = "Single Player gives you your own island. Multiplayer joins the playtest server.";
    }
}
