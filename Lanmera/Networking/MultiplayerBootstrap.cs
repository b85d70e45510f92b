/*
 * Puts the process into one of three roles: a dedicated server, a networked client, or an
 * in-process local solo session. Server and client roles build a persistent object that carries a
 * Netcode NetworkManager, a UnityTransport and this component, then wire up the connection
 * callbacks. On the server, ApproveConnection parses the client's JSON join request and asks
 * MultiplayerSession for a decision. Each approved decision waits in _pendingDecisions until
 * OnClientConnected sends that client a JSON assignment and refreshes every other connected
 * client. Clients copy each assignment into the static Local* properties that other game code
 * reads, keep the reconnect token in PlayerPrefs, and show an IMGUI join or reconnect window when
 * a connection fails or drops. Update runs the server's countdown and reconnect-grace timers, and
 * a coroutine can renew an online solo ticket over HTTP until the ticket is released or reported
 * gone.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Lanmera.Networking
{
    /// <summary>
    /// Created only by StartProcess, on an object kept across scene loads. One instance serves
    /// either the server path or the client path, chosen by _configuration.IsServer. The static
    /// members outlive the instance and also serve the transport-free local solo session.
    /// </summary>
    public sealed class MultiplayerBootstrap : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the reconnect token the server last sent. Connect sends it unless
        /// FreshJoin is set, and ReceiveAssignment overwrites it when the server sends a different
        /// one.
        /// </summary>
        private const string ReconnectKey = "lanmera.multiplayer.reconnect-token.v1";
        /// <summary>
        /// PlayerPrefs key for the player name. StartConfigured falls back to it when the
        /// configuration has no name, and Connect rewrites it on every attempt.
        /// </summary>
        private const string PlayerNameKey = "lanmera.multiplayer.player-name.v1";
        /// <summary>
        /// PlayerPrefs key for the requested session size. It is written by Connect and by the join
        /// form's size selector, and read once in StartConfigured.
        /// </summary>
        private const string PlayerCountKey = "lanmera.multiplayer.player-count.v1";
        /// <summary>
        /// Separate IMGUI window ids, so the join window and the solo reconnect window keep
        /// separate GUI.Window state.
        /// </summary>
        private const int JoinWindowId = 1430734658;
        private const int SoloReconnectWindowId = 1430734659;
        private NetworkManager _networkManager;
        private UnityTransport _transport;
        private MultiplayerConfiguration _configuration;
        private MultiplayerSession _session;
        /// <summary>
        /// Set by Connect when a saved token was sent. Together with _staleTokenNoticed it lets
        /// ReceiveAssignment append the "joined fresh" notice at most once per connect attempt.
        /// </summary>
        private bool _attemptedReconnect;
        private bool _staleTokenNoticed;
        private string _playerName;
        private string _address;
        private bool _showJoinUi;
        private bool _showSoloReconnectUi;
        private bool _aiPanelExpanded;
        /// <summary>
        /// The messaging manager that currently holds the assignment handler. OnClientStarted
        /// compares references so the handler is registered once per manager instance.
        /// </summary>
        private CustomMessagingManager _assignmentMessagingManager;
        /// <summary>
        /// Recomputed on every OnGUI pass. DrawJoinWindow also reads its height to size the scroll
        /// area.
        /// </summary>
        private Rect _joinWindowRect;
        private Vector2 _joinScroll;

        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only while it still points at this instance.
        /// The local solo session leaves it null, so members that go through Instance treat that
        /// mode as having no network.
        /// </summary>
        public static MultiplayerBootstrap Instance { get; private set; }
        public static bool IsMultiplayerProcess { get; private set; }
        public static bool IsServerProcess { get; private set; }
        /// <summary>
        /// The Local* properties below mirror the assignment this client last received.
        /// TryLeaveLocalClient and the client branch of OnClientDisconnected reset them together.
        /// </summary>
        public static uint LocalLeaseGeneration { get; private set; }
        public static double LocalCountdownDeadline { get; private set; }
        public static int LocalTargetPlayerCount { get; private set; }
        /// <summary>
        /// -1 means no faction is assigned. ReceiveAssignment relies on this so that the first
        /// assignment of a new connection does not raise LocalFactionReassigned.
        /// </summary>
        public static int LocalFactionId { get; private set; } = -1;
        public static string LocalParticipantId { get; private set; } = string.Empty;
        public static SessionPhase LocalSessionPhase { get; private set; } = SessionPhase.Empty;
        public static string LocalLayoutId { get; private set; } = string.Empty;
        public static string LocalFactionColorKey { get; private set; } = string.Empty;
        public static string[] LocalRosterColorKeys { get; private set; } = Array.Empty<string>();
        public static string[] LocalRosterNames { get; private set; } = Array.Empty<string>();
        public static SlotPresence[] LocalRosterPresence { get; private set; } = Array.Empty<SlotPresence>();
        /// <summary>
        /// Seconds left before the match starts: the deadline minus the current server time,
        /// clamped at zero. For example, deadline 105.5 at server time 103.2 gives 2.3. It returns
        /// 0 outside Countdown and when there is no NetworkManager, which includes the local solo
        /// session.
        /// </summary>
        public static double LocalCountdownRemaining => LocalSessionPhase == SessionPhase.Countdown && Instance?._networkManager != null
            ? Math.Max(0, LocalCountdownDeadline - Instance._networkManager.ServerTime.Time)
            : 0;
        /// <summary>
        /// Null on clients, because only StartDedicatedServer creates a session.
        /// </summary>
        public MultiplayerSession ServerSession => _session;
        public NetworkManager NetcodeManager => _networkManager;
        /// <summary>
        /// These server events fire only on the server path. ServerFactionDisconnected's bool
        /// reports whether the client sent a leave intent before it disconnected.
        /// </summary>
        public event Action<ulong, int, JoinAssignmentKind> ServerFactionJoined;
        public event Action<ulong, int, bool> ServerFactionDisconnected;
        public event Action<int> ServerMatchStarted;
        public event Action ServerSessionExpired;
        public event Action<JoinRejection, JoinRequest> ServerJoinRejected;
        /// <summary>
        /// False in the local solo session, because Instance is null there.
        /// </summary>
        public static bool CanLeaveLocalClient => Instance?._networkManager != null && Instance._networkManager.IsConnectedClient;

        /// <summary>
        /// Disconnects the local client deliberately; the reconnect token is kept.
        /// </summary>
        /// <remarks>
        /// The server is first notified of the deliberate departure, then applies the same
        /// human-left/reconnect-grace rules as an ordinary disconnect.
        /// </remarks>
        public static bool TryLeaveLocalClient()
        {
            // The Local* resets below run at once, without waiting for the disconnect callback.
            // The shutdown itself is deferred by ShutdownAfterLeaveIntent.
            if (!CanLeaveLocalClient) { return false; }
            var multiplayer = Instance;
            multiplayer._status = "Leaving match…";
            // Stops ticket renewals and sends the allocator release before the connection goes
            // down. The reconnect token in PlayerPrefs is not touched here.
            multiplayer.EndSoloTicketKeepalive(release: true);
            // Sends the intent first so the server can record the departure as deliberate before
            // the transport closes.
            multiplayer.SendLeaveIntent();
            // The shutdown waits two frames so the leave message queued just above can go out on
            // the still-open connection.
            multiplayer.StartCoroutine(multiplayer.ShutdownAfterLeaveIntent());
            // The same resets as the client branch of OnClientDisconnected, done here so the game
            // sees the player as unassigned before the transport has finished closing.
            LocalFactionId = -1;
            LocalParticipantId = string.Empty;
            LocalSessionPhase = SessionPhase.Empty;
            LocalCountdownDeadline = 0;
            ClearLocalAssignment();
            MultiplayerRuntimeGate.SetPhase(SessionPhase.Empty);
            // Unlocks the AI picker, which ReceiveAssignment locked to the server's announced
            // stack.
            multiplayer._aiSelection.Unlock();
            IxdaNo.AiModelConfigState.ClearSession();
            // Shows the join form, or the solo reconnect window for online solo auto-join, so the
            // player can rejoin with the retained token.
            multiplayer.ShowClientRecoveryUi();
            Debug.Log("[multiplayer] local player left the match; reconnect token retained.");
            return true;
        }

        private void SendLeaveIntent()
        {
            // The manager is null when Netcode is not running. Then no intent is sent, and the
            // server labels the departure as a lost connection.
            var manager = _networkManager?.CustomMessagingManager;
            if (manager == null) { return; }
            // The message carries no data, since its name alone signals the intent. The writer is
            // disposed when the method returns.
            using var writer = new FastBufferWriter(1, Allocator.Temp);
            manager.SendNamedMessage(LeaveMessage, NetworkManager.ServerClientId, writer);
        }

        private IEnumerator ShutdownAfterLeaveIntent()
        {
            // Two frames of delay before the shutdown.
            yield return null;
            yield return null;
            // Checked again because the connection may have dropped during the wait, which also
            // means OnClientDisconnected has already run.
            if (_networkManager != null && _networkManager.IsConnectedClient)
            {
                _networkManager.Shutdown();
            }
        }

        /// <summary>
        /// Records a request to quit from the multiplayer screens.
        /// </summary>
        public static void RequestQuit()
        {
            // Only sets a flag, which outside code polls through ConsumeQuitRequest.
            _quitRequested = true;
        }

        /// <summary>
        /// Returns and clears a pending quit request.
        /// </summary>
        public static bool ConsumeQuitRequest()
        {
            // Read-and-clear, so one request yields exactly one true.
            var requested = _quitRequested;
            _quitRequested = false;
            return requested;
        }

        /// <summary>
        /// Runs inside the AddComponent call in StartProcess, which is before _configuration is
        /// assigned.
        /// </summary>
        private void Awake() => Instance = this;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetProcessState()
        {
            _installed = false;
            _deferredClientConfiguration = null;
            IsMultiplayerProcess = false;
            IsServerProcess = false;
            IsLocalSessionProcess = false;
            ServerSimulationSpeed = 1f;
        }

        public static bool IsLocalSessionProcess { get; private set; }

        /// <summary>The match and the client's prediction both step exactly 1/30 s.</summary>
        public const float SimulationStepSeconds = 1f / 30f;

        /// <summary>
        /// Probe and gym scenes only present the island: no local chief rig and no playtest menu.
        /// </summary>
        public static bool IsPresentationOnlyScene
        {
            get
            {
                // Case-insensitive substring match, so a scene named "IslandGymTest" or
                // "WaterProbe" counts as presentation only.
                string scene = SceneManager.GetActiveScene().name ?? string.Empty;
                return scene.IndexOf("probe", StringComparison.OrdinalIgnoreCase) >= 0
                    || scene.IndexOf("gym", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Installs a local solo session without opening a transport: the local player holds the
        /// first faction and the session starts active.
        /// </summary>
        public static bool StartLocalSoloSession()
        {
            // Refuses when a networked or local session is already installed. Solo leaves Instance
            // null, so the IsMultiplayerProcess check is what stops a second solo call.
            if (Instance != null || IsMultiplayerProcess) { return false; }

            // A multiplayer process that is neither server nor networked client. No
            // NetworkManager, transport or bootstrap object is created.
            IsMultiplayerProcess = true;
            IsServerProcess = false;
            IsLocalSessionProcess = true;
            // The local player takes faction 0 with a fixed participant id, and the session goes
            // straight to Active, skipping lobby and countdown.
            LocalFactionId = 0;
            LocalParticipantId = "local-solo";
            LocalLeaseGeneration = 1;
            LocalSessionPhase = SessionPhase.Active;
            LocalCountdownDeadline = 0;
            LocalTargetPlayerCount = SessionKinds.TargetPlayerCount(SessionKind.Solo);
            LocalLayoutId = "island-solo-v1";
            LocalFactionColorKey = MultiplayerSession.ColorKeyForFaction(0);
            // A one-slot roster whose color key matches the faction's.
            LocalRosterColorKeys = new[] { LocalFactionColorKey };
            LocalRosterNames = new[] { Environment.UserName ?? "Chief" };
            LocalRosterPresence = new[] { SlotPresence.Human };
            MultiplayerRuntimeGate.SetPhase(SessionPhase.Active);
            // Keeps an AI config that is already published, and publishes the defaults only when
            // none exists.
            if (!IxdaNo.AiModelConfigState.HasSessionConfig)
            {
                IxdaNo.AiModelConfigState.PublishSessionConfig(IxdaNo.AiSessionConfig.Defaults());
            }
            Debug.Log($"[multiplayer] local authority session installed; " +
                      $"layout={LocalLayoutId}; protocol={MultiplayerConfiguration.CurrentProtocolVersion}");
            return true;
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            EnsureInstalled();
        }

        /// <summary>
        /// Installs the bootstrap if it has not been installed yet. The fallback in
        /// UguDirectExecution covers the case when the AfterSceneLoad auto-hook did not fire. Install
        /// decides what to start: a headless dedicated server auto-hosts, everything else (either
        /// clients and single-player processes) waits for the session-start menu.
        /// </summary>
        public static void EnsureInstalled()
        {
            // The flag is set before parsing, so an invalid configuration is logged once and later
            // calls do nothing until ResetProcessState clears it.
            if (_installed) { return; }
            _installed = true;
            MultiplayerConfiguration configuration;
            try
            {
                // A parse exception leaves the process in single-player mode with nothing
                // installed.
                configuration = MultiplayerConfiguration.FromCommandLine(null, EmbeddedMultiplayerConfigurationSource.StreamingAssets);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[multiplayer] invalid startup configuration: {exception.Message}");
                return;
            }
            // Neither role is configured, so this is a single-player run and no bootstrap is
            // created.
            if (!configuration.IsServer && !configuration.IsMultiplayerClient) { return; }
            // An interactive client keeps its configuration in _deferredClientConfiguration, and
            // StartMultiplayerClient consumes it later.
            if (!configuration.IsServer && !configuration.AutoJoin)
            {
                // Interactive client: hold the configuration until the player picks Join Multiplayer.
                _deferredClientConfiguration = configuration;
                Debug.Log($"[multiplayer] client configuration parsed and held for the session-start menu; " +
                          $"protocol={MultiplayerConfiguration.CurrentProtocolVersion}");
                return;
            }
            // Servers and auto-joining clients start at once.
            StartProcess(configuration);
        }

        /// <summary>True when a parsed client configuration is waiting for the session-start menu.</summary>
        public static bool HasClientConfiguration { get => _deferredClientConfiguration != null; }

        public bool SmokeCombatArenaRequested => _configuration?.SmokeCombatArena ?? false;

        public NetworkEntropyConfig NetworkEntropyRequested => _configuration?.NetworkEntropy;

        /// <summary>
        /// Starts the interactive client once the player has picked Join Multiplayer on the session
        /// menu. No-op when already running or when no configuration was deferred.
        /// </summary>
        public static bool StartMultiplayerClient()
        {
            if (Instance != null || IsMultiplayerProcess) { return false; }
            // The deferred configuration is consumed once, so a later call cannot reuse it.
            var configuration = _deferredClientConfiguration;
            _deferredClientConfiguration = null;
            // Without a deferred configuration, the command line is parsed again and the role is
            // forced to an interactive client, so the join form appears rather than an automatic
            // connection.
            if (configuration == null)
            {
                try
                {
                    configuration = MultiplayerConfiguration.FromCommandLine(null, EmbeddedMultiplayerConfigurationSource.StreamingAssets);
                }
                catch (Exception exception)
                {
                    Debug.LogError($"[multiplayer] invalid startup configuration: {exception.Message}");
                    return false;
                }
                configuration.IsServer = false;
                configuration.IsMultiplayerClient = true;
                configuration.AutoJoin = false;
            }
            StartProcess(configuration);
            return true;
        }

        /// <summary>
        /// Starts a multiplayer client from caller-supplied parameters rather than argv, joining
        /// an online solo session.
        /// </summary>
        /// <param name="allocatorBaseUrl">
        /// Allocator base URL without a trailing slash (empty or null → skip renewals).
        /// </param>
        /// <param name="allocatorToken">Solo-ticket bearer token (empty or null → skip renewals).</param>
        /// <param name="ticketId">Solo ticket id to renew while playing (empty or null → none).</param>
        /// <param name="ticketExpiresAtEpochSeconds">
        /// Absolute ticket expiry; seeds the renewal cadence (0 → the 15-second floor is used).
        /// </param>
        public static bool StartOnlineSoloClient(
            string address,
            ushort port,
            string joinCode,
            string allocatorBaseUrl = null,
            string allocatorToken = null,
            string ticketId = null,
            long ticketExpiresAtEpochSeconds = 0)
        {
            if (Instance != null || IsMultiplayerProcess) { return false; }
            MultiplayerConfiguration configuration;
            try
            {
                configuration = MultiplayerConfiguration.FromCommandLine(null, EmbeddedMultiplayerConfigurationSource.StreamingAssets);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[multiplayer] invalid startup configuration: {exception.Message}");
                return false;
            }
            // The ticket fields are static and set before StartProcess, so the new instance's
            // Start finds _soloTicketId and launches the renewal loop.
            _soloTicketAllocatorUrl = allocatorBaseUrl ?? string.Empty;
            _soloTicketToken = allocatorToken ?? string.Empty;
            _soloTicketId = ticketId ?? string.Empty;
            _soloTicketExpiresAtEpochS = ticketExpiresAtEpochSeconds;
            // Drops any held interactive configuration so StartMultiplayerClient cannot start a
            // second client from it.
            _deferredClientConfiguration = null;
            configuration.IsServer = false;
            configuration.IsMultiplayerClient = true;
            configuration.AutoJoin = true;
            configuration.Address = address ?? string.Empty;
            configuration.Port = port;
            configuration.JoinCode = joinCode ?? string.Empty;
            // IsOnlineSoloAutoJoin matches this exact "solo" string to pick the solo reconnect
            // window over the join form.
            configuration.RequestedSessionKind = "solo";
            StartProcess(configuration);
            return true;
        }

        private static void StartProcess(MultiplayerConfiguration config)
        {
            Debug.Log("[multiplayer] bootstrap installing; role=" +
                      (config.IsServer ? "server" : "client") + "; protocol=" +
                      MultiplayerConfiguration.CurrentProtocolVersion);
            IsMultiplayerProcess = true;
            IsServerProcess = config.IsServer;

            // The object survives scene loads, so the connection and the static state persist
            // through scene changes.
            var go = new GameObject("Multiplayer Bootstrap");
            DontDestroyOnLoad(go);
            // AddComponent runs Awake immediately, which sets Instance. Start runs on a later
            // frame, after _configuration has been assigned on the next line.
            var multiplayer = go.AddComponent<MultiplayerBootstrap>();
            multiplayer._configuration = config;
            // Interactive clients raise the input modal gate at once, before the networking
            // components exist.
            multiplayer.SetJoinUi(!config.IsServer && !config.AutoJoin);
        }

        private IEnumerator Start()
        {
            // Waits one frame before any networking is built.
            yield return null;
            // The renewal loop runs only for clients that were given a ticket id by
            // StartOnlineSoloClient.
            if (!_configuration.IsServer && !string.IsNullOrEmpty(_soloTicketId))
            {
                _soloTicketKeepalive = StartCoroutine(SoloTicketKeepaliveLoop());
            }
            // Startup exceptions are split by role: the server only logs through FailServer, while
            // a client gets a status message and the recovery window.
            try
            {
                StartConfigured();
            }
            catch (Exception exception)
            {
                var description = $"{exception.GetType().Name}: {exception.Message}";
                if (_configuration.IsServer)
                {
                    FailServer($"Unexpected startup exception: {description}");
                }
                else
                {
                    Debug.LogWarning($"[multiplayer] client startup failed: {description}");
                    _status = $"Could not start multiplayer networking. {exception.Message} " +
                              "You can correct the settings and try again.";
                    ShowClientRecoveryUi();
                }
            }
        }

        private void StartConfigured()
        {
            _address = _configuration.Address;
            // A server keeps no invite code of its own, since it checks codes through the
            // session's lambda.
            _inviteCode = _configuration.IsServer ? string.Empty : _configuration.JoinCode ?? string.Empty;
            // Name precedence: the configured name, then the saved preference, then the OS user
            // name.
            _playerName = string.IsNullOrWhiteSpace(_configuration.PlayerName)
                ? PlayerPrefs.GetString(PlayerNameKey, Environment.UserName)
                : _configuration.PlayerName;
            var savedPlayerCount = PlayerPrefs.GetInt(PlayerCountKey, 2);
            // Count precedence: the configured count if IsSupportedPlayerCount accepts it, then
            // the saved count if accepted, otherwise 2.
            _requestedPlayerCount = MultiplayerSession.IsSupportedPlayerCount(_configuration.RequestedPlayerCount)
                ? _configuration.RequestedPlayerCount
                : MultiplayerSession.IsSupportedPlayerCount(savedPlayerCount) ? savedPlayerCount
                : 2;
            _networkManager = gameObject.AddComponent<NetworkManager>();
            _transport = gameObject.AddComponent<UnityTransport>();
            // TickRate 30 matches SimulationStepSeconds. ConnectionApproval routes every join
            // through ApproveConnection. Scene management is off, so each process loads its own
            // scenes.
            _networkManager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = _transport,
                TickRate = 30,
                ConnectionApproval = true,
                EnableSceneManagement = false,
                ClientConnectionBufferTimeout = 10
            };
            // These subscriptions are removed again in OnDestroy.
            _networkManager.OnClientConnectedCallback += OnClientConnected;
            _networkManager.OnClientDisconnectCallback += OnClientDisconnected;
            _networkManager.OnClientStarted += OnClientStarted;
            // Headless batch-mode clients get vsync off and are capped at 60 frames per second, as
            // the server is in StartDedicatedServer.
            if (Application.isBatchMode && !_configuration.IsServer)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 60;
            }
            // The server stops here. Clients either connect straight away or wait on the join
            // form.
            if (_configuration.IsServer) { StartDedicatedServer(); return; }

            if (_configuration.AutoJoin)
            {
                Connect();
            }
            else
            {
                SetJoinUi(visible: true);
            }
        }

        private void StartDedicatedServer()
        {
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;
            // The join code is mandatory because approval compares each supplied code against it.
            if (string.IsNullOrWhiteSpace(_configuration.JoinCode))
            {
                FailServer("LANMERA_JOIN_CODE or --join-code is required.");
                return;
            }
            if (!ConfigureServerSecurity()) { return; }
            // The speed multiplier applies only without secure transport, clamped to 1–8. A
            // configured 12 becomes 8, and 0.5 becomes 1. Whenever secure transport is required,
            // it is 1.
            ServerSimulationSpeed = _configuration.RequiresSecureTransport
                ? 1f
                : Mathf.Clamp(_configuration.SimulationSpeed, 1f, 8f);
            if (ServerSimulationSpeed > 1f)
            {
                Debug.LogWarning($"[multiplayer] DEV simulation speed x{ServerSimulationSpeed:0.#} " +
                                 "(insecure-localhost smoke acceleration).");
            }
            // The session checks invite codes through this lambda, which compares them with the
            // configured join code byte by byte in ConstantTimeEquals.
            _session = new MultiplayerSession(
                BuildIdentity.CurrentBuildVersion,
                MultiplayerConfiguration.CurrentProtocolVersion,
                supplied => ConstantTimeEquals(_configuration.JoinCode, supplied));
            // The callback must be in place before StartServer so the first join is approved
            // through the session.
            _networkManager.ConnectionApprovalCallback = ApproveConnection;
            // The server passes a listen address as well, while a client's Connect gives only the
            // server address and port.
            _transport.SetConnectionData(_configuration.Address, _configuration.Port, _configuration.ListenAddress);
            try
            {
                if (!_networkManager.StartServer()) { FailServer("Netcode failed to start."); return; }
            }
            catch (Exception exception)
            {
                FailServer($"Netcode threw while starting: {exception.GetType().Name}: {exception.Message}");
                return;
            }
            // Registered after StartServer, once a messaging manager exists. The ?. skips
            // registration when the manager is null.
            _networkManager.CustomMessagingManager?.RegisterNamedMessageHandler(
                LeaveMessage, ReceiveLeaveIntent);
            Debug.Log($"[multiplayer] dedicated server listening on UDP " +
                      $"{_configuration.ListenAddress}:{_configuration.Port}; " +
                      $"build={BuildIdentity.CurrentBuildVersion}; protocol={MultiplayerConfiguration.CurrentProtocolVersion}; " +
                      "supported_modes=solo,2,3,4");
        }

        private void ReceiveLeaveIntent(ulong senderClientId, FastBufferReader reader)
        {
            // Only the sender id is recorded and the empty payload is ignored.
            // OnClientDisconnected consumes the entry to label the departure.
            _pendingDeliberateLeaves.Add(senderClientId);
        }

        /// <summary>
        /// Seconds until the next renewal: a third of the ticket's remaining life, floored at
        /// 15 seconds and re-derived from the allocator's response every time.
        /// </summary>
        public static float SecondsUntilSoloTicketRenewal(long expiresAtEpochSeconds, long nowEpochSeconds)
        {
            // A third of the remaining lifetime, never under 15 s. Expiry 1000 at now 910 gives 30
            // s. Expiry 940 at now 910 gives 10, raised to 15. An expiry of 0, or one already
            // past, also gives 15.
            return Math.Max(15f, (expiresAtEpochSeconds - nowEpochSeconds) / 3f);
        }

        private IEnumerator SoloTicketKeepaliveLoop()
        {
            // The URL is built once from the ticket id present when the loop starts, with any
            // trailing slash on the base URL trimmed.
            var renewUrl = $"{_soloTicketAllocatorUrl.TrimEnd('/')}/v1/solo-tickets/{_soloTicketId}/renew";
            // A local copy of the expiry, advanced by each successful renewal.
            var expiresAt = _soloTicketExpiresAtEpochS;
            // The loop ends when EndSoloTicketKeepalive or a 404 response clears the ticket id.
            while (!string.IsNullOrEmpty(_soloTicketId))
            {
                // The wait is computed from the time before it starts, so each renewal lands about
                // a third of the way through the remaining lifetime.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                yield return new WaitForSecondsRealtime(
                    SecondsUntilSoloTicketRenewal(expiresAt, now));
                // Checked again after the wait, because a leave or a destroy may have cleared the
                // ticket during it.
                if (string.IsNullOrEmpty(_soloTicketId)) { break; }
                // Each iteration's request is disposed at the end of its loop body.
                using var request = new UnityWebRequest(renewUrl, "POST");
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
                request.downloadHandler = new DownloadHandlerBuffer();
                // A 10-second request timeout, so a stalled allocator cannot hold up renewals
                // indefinitely.
                request.timeout = 10;
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", $"Bearer {_soloTicketToken}");
                yield return request.SendWebRequest();
                // Only a 200 response can move the expiry forward. An unreadable body, or an
                // expiry of 0 or less, keeps the old one, and once that has passed every wait
                // drops to the 15-second floor.
                if (request.responseCode == 200)
                {
                    try
                    {
                        var response = JsonUtility.FromJson<SoloTicketRenewResponse>(
                            request.downloadHandler.text);
                        if (response != null && response.expires_at_epoch_s > 0)
                        {
                            expiresAt = response.expires_at_epoch_s;
                        }
                    }
                    catch (Exception) { }
                }
                else if (request.responseCode == 404)
                {
                    // A 404 is treated as a lapsed ticket: the id is cleared and renewals stop for
                    // good.
                    Debug.Log("[multiplayer] solo ticket lapsed at the allocator; stopping renewals.");
                    _soloTicketId = string.Empty;
                    break;
                }
                // auth failures (401) and transport errors: ride the old renewal; if the client
                // window really lapses, the existing reconnect-window expiry is the backstop.
            }
        }

        /// <summary>
        /// JsonUtility needs a serializable type whose public field name matches the JSON key
        /// exactly.
        /// </summary>
        [Serializable]
        private sealed class SoloTicketRenewResponse
        {
            /// <summary>
            /// Seconds since the Unix epoch, the same unit as DateTimeOffset.ToUnixTimeSeconds in
            /// the loop.
            /// </summary>
            public long expires_at_epoch_s;
        }

        /// <summary>
        /// Cancels the renewal loop and, when leaving deliberately, releases the ticket at the allocator.
        /// </summary>
        private void EndSoloTicketKeepalive(bool release)
        {
            // Stops the renewal loop before the ticket id is cleared.
            if (_soloTicketKeepalive != null)
            {
                StopCoroutine(_soloTicketKeepalive);
                _soloTicketKeepalive = null;
            }
            // The id is copied and then cleared, so a second call, such as OnDestroy after
            // TryLeaveLocalClient, finds nothing to release and sends no second DELETE.
            var ticketId = _soloTicketId;
            _soloTicketId = string.Empty;
            // Releases only when asked, and only with both a ticket id and an allocator URL.
            if (!release || string.IsNullOrEmpty(ticketId) || string.IsNullOrEmpty(_soloTicketAllocatorUrl))
            {
                return;
            }
            try
            {
                // A fire-and-forget DELETE with a 5-second timeout. The request is disposed in its
                // completion callback, because nothing waits on it here.
                var request = UnityWebRequest.Delete(
                    $"{_soloTicketAllocatorUrl.TrimEnd('/')}/v1/solo-tickets/{ticketId}");
                request.timeout = 5;
                request.SetRequestHeader("Authorization", $"Bearer {_soloTicketToken}");
                request.SendWebRequest().completed += _ => request.Dispose();
                Debug.Log("[multiplayer] solo ticket release sent to the allocator.");
            }
            catch (Exception exception)
            {
                Debug.Log($"[multiplayer] solo ticket release skipped: {exception.Message}");
            }
        }

        /// <summary>
        /// Direct two-player Windows listening is validated, but observed packet loss correlates with
        /// Unity Transport's same-frame Bind/StartListening. Keep client sockets intact; recycle only
        /// the server transport after its final accepted client has disconnected cleanly.
        /// </summary>
        private static bool IsWindowsHost =>
            Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor ||
            Application.platform == RuntimePlatform.WindowsServer;

        /// <summary>
        /// Shuts the server down completely, waits until shutdown finishes plus one more frame,
        /// then starts listening again on the same address. The MultiplayerSession object is kept,
        /// so its phase and any running reconnect grace continue across the restart.
        /// </summary>
        private IEnumerator RecycleServerTransport()
        {
            Debug.Log("[multiplayer] recycling the server transport listener " + "(Windows UDP reset guard, issue #55).");
            _networkManager.Shutdown();
            // StartServer must not run while the previous shutdown is still in progress.
            while (_networkManager.ShutdownInProgress) { yield return null; }
            yield return null;
            // Per-connection tables keyed by client id are cleared, because ids from before the
            // restart no longer name live connections.
            _pendingDecisions.Clear();
            _pendingDeliberateLeaves.Clear();
            _admissionRateLimiter.Clear();
            // The approval callback and connection data are applied again before the restart, in
            // the same order as StartDedicatedServer.
            _networkManager.ConnectionApprovalCallback = ApproveConnection;
            _transport.SetConnectionData(_configuration.Address, _configuration.Port, _configuration.ListenAddress);
            try
            {
                if (!_networkManager.StartServer())
                {
                    FailServer("Netcode failed to restart the server transport.");
                    yield break;
                }
            }
            catch (Exception exception)
            {
                FailServer($"Netcode threw while recycling the server transport: " +
                           $"{exception.GetType().Name}: {exception.Message}");
                yield break;
            }
            // The leave handler is registered again on the manager that exists after the restart.
            _networkManager.CustomMessagingManager?.RegisterNamedMessageHandler(
                LeaveMessage, ReceiveLeaveIntent);
            // Cleared only on success. After a failed restart the flag stays set, so
            // OnClientDisconnected queues no further recycles.
            _transportRecycleQueued = false;
            Debug.Log($"[multiplayer] server transport recycled; listening again on UDP " +
                      $"{_configuration.ListenAddress}:{_configuration.Port}; " +
                      $"phase={_session?.Phase.ToString() ?? "(none)"}.");
        }

        /// <summary>
        /// Three outcomes: DTLS credentials loaded from files, an explicit insecure-localhost
        /// opt-in, or a failed start. Unlike the client side, the server accepts the opt-in without
        /// checking any address.
        /// </summary>
        private bool ConfigureServerSecurity()
        {
            if (_configuration.HasRequiredServerSecurity())
            {
                try
                {
                    // Both files are read as whole text, and a missing or unreadable file fails
                    // the start.
                    _transport.SetServerSecrets(
                        System.IO.File.ReadAllText(_configuration.ServerCertificatePath),
                        System.IO.File.ReadAllText(_configuration.ServerPrivateKeyPath));
                    return true;
                }
                catch (Exception exception)
                {
                    FailServer($"Could not load DTLS server credentials: {exception.Message}");
                    return false;
                }
            }
            if (_configuration.AllowInsecureLocalhost)
            {
                Debug.LogWarning("[multiplayer] DTLS disabled for explicitly allowed local testing.");
                return true;
            }
            FailServer("DTLS credentials are required. Use --allow-insecure-localhost only for local testing.");
            return false;
        }

        private bool ConfigureClientSecurity()
        {
            if (_configuration.HasRequiredClientSecurity())
            {
                try
                {
                    _transport.SetClientSecrets(
                        _configuration.ServerCommonName,
                        System.IO.File.ReadAllText(_configuration.CertificateAuthorityPath));
                    return true;
                }
                catch (Exception exception)
                {
                    _status = $"Could not load server certificate: {exception.Message}";
                    return false;
                }
            }
            if (_configuration.AllowInsecureLocalhost && IsLoopback(_configuration.Address)) { return true; }
            _status = "A trusted server certificate is required for remote play.";
            return false;
        }

        private void ApproveConnection(NetworkManager.ConnectionApprovalRequest request,
                                       NetworkManager.ConnectionApprovalResponse response)
        {
            // The payload must be 1 to 4096 bytes before any parsing, which bounds the work per
            // join attempt.
            if (request.Payload == null || request.Payload.Length == 0 || request.Payload.Length > 4096)
            {
                RejectApproval(response, "Join request is missing or too large.");
                return;
            }
            // The rate limiter is keyed by client network id and real time, so it is unaffected by
            // Time.timeScale. OnClientDisconnected calls Forget for the id.
            if (!_admissionRateLimiter.TryAcquire(request.ClientNetworkId, Time.realtimeSinceStartup))
            {
                RejectApproval(response, "Too many join attempts. Wait a moment and retry.");
                return;
            }
            JoinRequest parsed;
            // An unparsable payload becomes null, and the session's Join decides how to answer a
            // null request.
            try { parsed = JsonUtility.FromJson<JoinRequest>(Encoding.UTF8.GetString(request.Payload)); }
            catch { parsed = null; }

            var decision = _session.Join(request.ClientNetworkId, parsed, _networkManager.ServerTime.Time);
            response.Approved = decision.Approved;
            // No player object is created, and Pending is false, so the outcome is decided inside
            // this callback.
            response.CreatePlayerObject = false;
            response.Pending = false;
            response.Reason = decision.Reason;
            if (decision.Approved)
            {
                // The approval stands either way. The event only lets listeners discard the world
                // kept for the earlier player.
                if (decision.WorldResetRequired)
                {
                    // Tokenless join while a grace remembers abandoned progress: the seat is already
                    // vacated, so drop only the remembered world and let this connection boot a
                    // genuinely fresh match.
                    Debug.Log("[multiplayer] tokenless solo join landed inside another player's " +
                              "reconnect grace; abandoned world discarded, admitting fresh.");
                    ServerSessionExpired?.Invoke();
                }
                // The decision is parked until OnClientConnected, which needs its AssignmentKind.
                // A disconnect before that removes it.
                _pendingDecisions[request.ClientNetworkId] = decision;
            }
            else
            {
                Debug.LogWarning($"[multiplayer] join rejected client={request.ClientNetworkId}; " +
                                 $"rejection={decision.Rejection}; " +
                                 $"client_build={parsed?.BuildVersion ?? "(none)"}; " +
                                 $"server_build={BuildIdentity.CurrentBuildVersion}; " +
                                 $"client_protocol={parsed?.ProtocolVersion.ToString() ?? "(none)"}; " +
                                 $"server_protocol={MultiplayerConfiguration.CurrentProtocolVersion}; " +
                                 $"kind={(string.IsNullOrEmpty(parsed?.RequestedSessionKind) ? "(default)" : parsed.RequestedSessionKind)}: " +
                                 $"{decision.Reason}");
                // Listeners receive the parsed request, which is null when the payload did not
                // parse.
                ServerJoinRejected?.Invoke(decision.Rejection, parsed);
            }
        }

        /// <summary>
        /// Used for rejections made before the session is consulted, so the session's state is
        /// untouched.
        /// </summary>
        private static void RejectApproval(NetworkManager.ConnectionApprovalResponse response, string reason)
        {
            Debug.LogWarning($"[multiplayer] join rejected before admission: {reason}");
            response.Approved = false;
            response.CreatePlayerObject = false;
            response.Pending = false;
            response.Reason = reason;
        }

        private void OnClientConnected(ulong clientId)
        {
            if (_networkManager.IsServer)
            {
                // Both a parked decision and a session faction are required. Otherwise the
                // connection gets no assignment and no event fires.
                if (!_pendingDecisions.TryGetValue(clientId, out var decision) ||
                    !_session.TryGetFaction(clientId, out var factionId)) { return; }
                var assignment = _session.CreateAssignment(clientId, _networkManager.ServerTime.Time);
                SendAssignment(clientId, assignment);
                _pendingDecisions.Remove(clientId);
                // Drops any leave marker left under this id from an earlier connection, so it
                // cannot mislabel this connection's later departure.
                _pendingDeliberateLeaves.Remove(clientId);
                // The newcomer is excluded because it has just received its own assignment. Every
                // other client gets a fresh assignment with the new roster and phase.
                BroadcastPhase(clientId);
                MultiplayerRuntimeGate.SetPhase(_session.Phase);
                ServerFactionJoined?.Invoke(clientId, factionId, decision.AssignmentKind);
                Debug.Log($"[multiplayer] client {clientId} joined faction {factionId}; phase={_session.Phase}");
            }
            else
            {
                // On the client side, connecting only hides the windows. The Local* state changes
                // when ReceiveAssignment runs.
                SetJoinUi(false);
                SetSoloReconnectUi(false);
                _status = "Connected. Waiting for faction assignment…";
            }
        }

        private void OnClientDisconnected(ulong clientId)
        {
            if (_networkManager.IsServer)
            {
                // Per-connection server state is dropped first. The leave marker decides between
                // "deliberate" and "connection lost".
                _admissionRateLimiter.Forget(clientId);
                _pendingDecisions.Remove(clientId);
                var departedDeliberately = _pendingDeliberateLeaves.Remove(clientId);
                // The faction is read before Disconnect so the event still receives it. It stays
                // -1 when the session has no faction for this client.
                int factionId = -1;
                _session?.TryGetFaction(clientId, out factionId);
                // The event, the broadcast and the runtime phase update happen only when
                // Disconnect returns true.
                if (_session != null && _session.Disconnect(clientId, _networkManager.ServerTime.Time))
                {
                    var departure = departedDeliberately ? "deliberate" : "connection lost";
                    Debug.Log($"[multiplayer] client {clientId} left " +
                              $"({departure}); humans={_session.HumanCount}; phase={_session.Phase}");
                    ServerFactionDisconnected?.Invoke(clientId, factionId, departedDeliberately);
                    BroadcastPhase();
                    MultiplayerRuntimeGate.SetPhase(_session.Phase);
                    if (_session.Phase == SessionPhase.ReconnectGrace)
                    {
                        Debug.Log("[multiplayer] last human left mid-match; holding the session for a 30-second reconnect grace.");
                    }
                    else if (_session.Phase == SessionPhase.Empty)
                    {
                        // An emptied lobby resets at once, with no grace period, so parked
                        // decisions and leave markers are cleared too.
                        _pendingDecisions.Clear();
                        _pendingDeliberateLeaves.Clear();
                        ServerSessionExpired?.Invoke();
                        Debug.Log("[multiplayer] lobby emptied before match start; session reset immediately.");
                    }
                }
                // Recycling is queued once, only on Windows hosts, only while listening, and only
                // after the last connected client has gone.
                if (IsWindowsHost && !_transportRecycleQueued &&
                    _networkManager.IsListening &&
                    _networkManager.ConnectedClientsIds.Count == 0)
                {
                    _transportRecycleQueued = true;
                    StartCoroutine(RecycleServerTransport());
                }
            }
            else
            {
                // The same resets as TryLeaveLocalClient, so a dropped connection and a deliberate
                // leave leave identical local state. The reconnect token is kept for the next
                // attempt.
                LocalFactionId = -1;
                LocalParticipantId = string.Empty;
                LocalSessionPhase = SessionPhase.Empty;
                LocalCountdownDeadline = 0;
                ClearLocalAssignment();
                MultiplayerRuntimeGate.SetPhase(SessionPhase.Empty);
                _aiSelection.Unlock();
                IxdaNo.AiModelConfigState.ClearSession();
                Debug.Log($"[multiplayer] client disconnected; reason=" +
                          $"{(string.IsNullOrWhiteSpace(_networkManager.DisconnectReason) ? "(none supplied by server)" : _networkManager.DisconnectReason)}");
                // The server's disconnect reason, when one is given, becomes the status shown in
                // the recovery window.
                _status = string.IsNullOrWhiteSpace(_networkManager.DisconnectReason)
                    ? "Disconnected. You may reconnect."
                    : _networkManager.DisconnectReason;
                ShowClientRecoveryUi();
            }
        }

        private void Connect()
        {
            // The trimmed form address is written back into the configuration, and both
            // SetConnectionData and the status line use it.
            _configuration.Address = _address.Trim();
            // The invite-code format check applies only to the visible join form. Auto-join relies
            // on the next check alone.
            if (_showJoinUi && !JoinCodeInput.IsComplete(_inviteCode))
            { _status = "Enter the four-digit invite code."; return; }
            if (string.IsNullOrWhiteSpace(_playerName) || string.IsNullOrWhiteSpace(_inviteCode))
            {
                _status = "Player name and invite code are required.";
                return;
            }
            // Fails before anything is saved or sent when certificates are missing or unreadable.
            if (!ConfigureClientSecurity()) { ShowClientRecoveryUi(); return; }
            // FreshJoin sends no token but leaves the stored token in PlayerPrefs as it is.
            var savedToken = _configuration.FreshJoin
                ? string.Empty
                : PlayerPrefs.GetString(ReconnectKey, string.Empty);
            _attemptedReconnect = !string.IsNullOrEmpty(savedToken);
            _staleTokenNoticed = false;
            // The whole join request, including the AI stack chosen in the picker, is sent as
            // connection data and checked by the server's approval callback.
            var request = new JoinRequest
            {
                PlayerName = _playerName.Trim(), InviteCode = _inviteCode, ReconnectToken = savedToken,
                BuildVersion = BuildIdentity.CurrentBuildVersion, ProtocolVersion = MultiplayerConfiguration.CurrentProtocolVersion,
                RequestedPlayerCount = _requestedPlayerCount,
                RequestedSessionKind = _configuration.RequestedSessionKind,
                SttModelId = _aiSelection.IdFor("stt"),
                ParserModelId = _aiSelection.IdFor("parser"),
                DialogueModelId = _aiSelection.IdFor("dialogue"),
                TtsModelId = _aiSelection.IdFor("tts"),
                AiRosterVersion = 3
            };
            // Only the address and port are set for a client.
            _transport.SetConnectionData(_configuration.Address, _configuration.Port);
            // Serialized as UTF-8 JSON. ApproveConnection rejects anything over 4096 bytes.
            _networkManager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
            // Name and count are saved before connecting, so they are remembered even if this
            // attempt fails.
            PlayerPrefs.SetString(PlayerNameKey, request.PlayerName);
            PlayerPrefs.SetInt(PlayerCountKey, request.RequestedPlayerCount);
            PlayerPrefs.Save();
            _status = $"Connecting to {_configuration.Address}:{_configuration.Port}…";
            try
            {
                // When StartClient returns false, the recovery window appears. On success only the
                // online solo reconnect window is hidden here, while the join form stays up until
                // OnClientConnected.
                if (!_networkManager.StartClient())
                {
                    _status = "Could not start multiplayer networking. Check the server settings and try again.";
                    ShowClientRecoveryUi();
                }
                else if (IsOnlineSoloAutoJoin)
                {
                    SetSoloReconnectUi(false);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[multiplayer] client startup failed: {exception.GetType().Name}: {exception.Message}");
                _status = $"Could not start multiplayer networking. {exception.Message} You can correct the settings and try again.";
                ShowClientRecoveryUi();
            }
        }

        /// <summary>
        /// Both ends use these message names, so a change to either one must be made on the server
        /// and the client together.
        /// </summary>
        private const string AssignmentMessage = "lanmera/session-assignment/v2";
        private const string LeaveMessage = "lanmera/leave-intent/v1";

        private void OnClientStarted()
        {
            var manager = _networkManager.CustomMessagingManager;
            // Nothing to do when the handler already sits on this manager. A new manager triggers
            // the move to it.
            if (ReferenceEquals(_assignmentMessagingManager, manager)) { return; }
            UnregisterAssignmentHandler();
            manager.RegisterNamedMessageHandler(AssignmentMessage, ReceiveAssignment);
            _assignmentMessagingManager = manager;
        }

        private void UnregisterAssignmentHandler()
        {
            // Safe to call repeatedly: once the reference is cleared, later calls return at once.
            if (_assignmentMessagingManager == null) { return; }
            _assignmentMessagingManager.UnregisterNamedMessageHandler(AssignmentMessage);
            _assignmentMessagingManager = null;
        }

        private void SendAssignment(ulong clientId, SessionAssignment assignment)
        {
            // The assignment goes as JSON inside a FixedString4096Bytes, the same type
            // ReceiveAssignment reads back.
            var payload = new FixedString4096Bytes(JsonUtility.ToJson(assignment));
            using var writer = new FastBufferWriter(4096, Allocator.Temp);
            writer.WriteValueSafe(payload);
            _networkManager.CustomMessagingManager.SendNamedMessage(AssignmentMessage, clientId, writer);
        }

        /// <summary>
        /// Fires when a live connection is handed a different faction than the one this client
        /// initialized under. Game integration components subscribe, tear down their
        /// per-faction state, and let the new assignment re-initialize them.
        /// </summary>
        public static event Action LocalFactionReassigned;

        private void ReceiveAssignment(ulong senderClientId, FastBufferReader reader)
        {
            // Assignments are accepted only from the server's client id.
            if (senderClientId != NetworkManager.ServerClientId) { return; }
            reader.ReadValueSafe(out FixedString4096Bytes payload);
            var assignment = JsonUtility.FromJson<SessionAssignment>(payload.ToString());
            // A connection that already holds a faction and is handed another raises
            // LocalFactionReassigned. After a disconnect LocalFactionId is -1, so a reconnect does
            // not fire it.
            if (LocalFactionId >= 0 && assignment.FactionId != LocalFactionId)
            {
                // The server reassigned this connection's faction: this client's faction-scoped
                // state was initialized for the old faction and cannot simply be retargeted.
                // Let integration components tear down and reinitialize.
                Debug.LogWarning($"[multiplayer] faction reassigned {LocalFactionId} -> " +
                                 $"{assignment.FactionId} on a live connection; resetting client state.");
                LocalFactionReassigned?.Invoke();
            }
            LocalFactionId = assignment.FactionId;
            LocalParticipantId = assignment.ParticipantId;
            LocalLeaseGeneration = assignment.LeaseGeneration;
            LocalTargetPlayerCount = assignment.TargetPlayerCount;
            LocalLayoutId = assignment.LayoutId ?? string.Empty;
            LocalFactionColorKey = assignment.ColorKey ?? string.Empty;
            // A phase name that does not parse leaves the previous phase and runtime gate
            // unchanged.
            if (Enum.TryParse<SessionPhase>(assignment.Phase, out var phase))
            {
                LocalSessionPhase = phase;
                MultiplayerRuntimeGate.SetPhase(phase);
            }
            LocalCountdownDeadline = assignment.CountdownDeadline;
            // The roster is sized to the target count when that count is supported, otherwise to
            // the roster sent, otherwise 0. With a target of 3 and two roster entries, slot 3 gets
            // the default color, an empty name and presence 0.
            var rosterCount = MultiplayerSession.IsSupportedPlayerCount(assignment.TargetPlayerCount)
                ? assignment.TargetPlayerCount : assignment.Roster?.Length ?? 0;
            LocalRosterColorKeys = new string[rosterCount];
            LocalRosterNames = new string[rosterCount];
            LocalRosterPresence = new SlotPresence[rosterCount];
            for (var index = 0; index < rosterCount; index++)
            {
                var roster = assignment.Roster != null && index < assignment.Roster.Length
                    ? assignment.Roster[index] : null;
                LocalRosterColorKeys[index] = roster?.ColorKey ?? MultiplayerSession.ColorKeyForFaction(index);
                LocalRosterNames[index] = roster?.PlayerName ?? string.Empty;
                LocalRosterPresence[index] = (SlotPresence)(roster?.Presence ?? 0);
            }
            var aiConfig = new IxdaNo.AiSessionConfig
            {
                Stt = assignment.SttModelId,
                Parser = assignment.ParserModelId,
                Dialogue = assignment.DialogueModelId,
                Tts = assignment.TtsModelId
            };
            // The AI stack is session-locked: the picker shows the server's announced stack and
            // stays locked until this client disconnects.
            _aiSelection.ShowSession(aiConfig);
            IxdaNo.AiModelConfigState.PublishSessionConfig(aiConfig);
            // FreshJoin runs never store a token. Otherwise the token is written only when it
            // differs from the saved one.
            if (!_configuration.FreshJoin &&
                PlayerPrefs.GetString(ReconnectKey, string.Empty) != assignment.ReconnectToken)
            {
                PlayerPrefs.SetString(ReconnectKey, assignment.ReconnectToken);
                PlayerPrefs.Save();
            }
            _status = $"Connected as {DisplayColorName(LocalFactionColorKey)} " +
                      $"(slot {assignment.FactionId + 1}) in a {assignment.TargetPlayerCount}-player session. {assignment.Phase}.";
            // A saved token was sent but the server reports a non-Reconnect kind, so the status
            // tells the player the earlier session is gone. An empty kind is skipped.
            if (_attemptedReconnect && !_staleTokenNoticed &&
                assignment.AssignmentKind != nameof(JoinAssignmentKind.Reconnect) &&
                !string.IsNullOrEmpty(assignment.AssignmentKind))
            {
                // The player's build/session changed or the token expired between runs: continuity
                // is the server's decision, but never let a started match vanish without a name.
                _staleTokenNoticed = true;
                _status += " Previous session expired; joined fresh.";
                Debug.Log($"[multiplayer] reconnect token was stale; joined as a fresh participant ({assignment.AssignmentKind}).");
            }
            Debug.Log($"[multiplayer] assigned faction {assignment.FactionId}; phase={assignment.Phase}; " +
                      $"kind={(string.IsNullOrEmpty(assignment.AssignmentKind) ? "Initial" : assignment.AssignmentKind)}");
        }

        private void Update()
        {
            // Only the server creates a session, so on clients Update returns here.
            if (_session == null) { return; }
            // AdvanceCountdown is checked against server time, the same clock clients use for
            // LocalCountdownRemaining.
            if (_session.Phase == SessionPhase.Countdown &&
                _session.AdvanceCountdown(_networkManager.ServerTime.Time))
            {
                ServerMatchStarted?.Invoke(_session.MatchStartGeneration);
                BroadcastPhase();
                MultiplayerRuntimeGate.SetPhase(_session.Phase);
                Debug.Log("[multiplayer] countdown completed; match is active.");
            }
            // The grace advances by unscaled frame time toward a 30-second limit, so
            // Time.timeScale does not stretch or shrink it.
            if (_session.Phase == SessionPhase.ReconnectGrace &&
                _session.AdvanceReconnectGrace(Time.unscaledDeltaTime, 30f))
            {
                // Once the grace expires, parked decisions are dropped, the runtime phase returns
                // to Empty, and listeners discard the held world.
                _pendingDecisions.Clear();
                MultiplayerRuntimeGate.SetPhase(SessionPhase.Empty);
                ServerSessionExpired?.Invoke();
                Debug.Log("[multiplayer] reconnect grace expired; session state and reconnect tokens were discarded.");
            }
        }

        /// <summary>
        /// Each client gets its own assignment, carrying its own faction and token. Connections
        /// without a faction, still pending, are skipped.
        /// </summary>
        private void BroadcastPhase(ulong? excludeClientId = null)
        {
            if (_networkManager == null || !_networkManager.IsServer) { return; }
            foreach (var clientId in _networkManager.ConnectedClientsIds)
            {
                if (excludeClientId.HasValue && clientId == excludeClientId.Value) { continue; }
                if (_session.TryGetFaction(clientId, out _))
                {
                    SendAssignment(clientId, _session.CreateAssignment(clientId, _networkManager.ServerTime.Time));
                }
            }
        }
        /// <summary>
        /// Showing either window frees the cursor, but hiding it does not lock the cursor again.
        /// Both setters refresh the input modal gate.
        /// </summary>
        private void SetJoinUi(bool visible) { _showJoinUi = visible; UpdateClientModalGate(); if (visible) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
        private void SetSoloReconnectUi(bool visible) { _showSoloReconnectUi = visible; UpdateClientModalGate(); if (visible) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
        /// <summary>
        /// True for an auto-joining client whose session kind is exactly "solo", case-sensitive.
        /// </summary>
        private bool IsOnlineSoloAutoJoin => _configuration != null && !_configuration.IsServer && _configuration.AutoJoin &&
                                             string.Equals(_configuration.RequestedSessionKind, "solo", StringComparison.Ordinal);
        /// <summary>
        /// Online solo players get only a Reconnect button, because their server details came from
        /// the caller rather than a form.
        /// </summary>
        private void ShowClientRecoveryUi()
        {
            if (IsOnlineSoloAutoJoin)
            {
                SetJoinUi(false);
                SetSoloReconnectUi(true);
            }
            else
            {
                SetSoloReconnectUi(false);
                SetJoinUi(true);
            }
        }
        /// <summary>
        /// The modal gate stays raised while either window is visible.
        /// </summary>
        private void UpdateClientModalGate() => IxdaNo.LocalInputModalGate.Set(IxdaNo.LocalInputModal.MultiplayerJoin, _showJoinUi || _showSoloReconnectUi);
        /// <summary>
        /// Clears the roster and layout but not faction, participant or phase, which callers reset
        /// themselves.
        /// </summary>
        private static void ClearLocalAssignment()
        {
            LocalTargetPlayerCount = 0;
            LocalLeaseGeneration = 0;
            LocalLayoutId = string.Empty;
            LocalFactionColorKey = string.Empty;
            LocalRosterColorKeys = Array.Empty<string>();
            LocalRosterNames = Array.Empty<string>();
            LocalRosterPresence = Array.Empty<SlotPresence>();
        }

        /// <summary>
        /// During lobby and countdown the menu gives way to a roster readout: present and still-empty
        /// slots with their assigned identities.
        /// </summary>
        private void DrawWarmupOverlay()
        {
            // Drawn only in Lobby or Countdown, and only while neither modal window is showing.
            if (LocalSessionPhase != SessionPhase.Lobby && LocalSessionPhase != SessionPhase.Countdown) { return; }
            var safeArea = Screen.safeArea;
            // The row count is the smallest of the target count and both roster array lengths, so
            // indexing either array stays in range.
            var connected = Math.Min(LocalTargetPlayerCount,
                Math.Min(LocalRosterNames.Length, LocalRosterPresence.Length));
            // 225 px plus 26 px per row. Three rows give 303 px, limited to the safe-area height.
            var height = Mathf.Min(225f + connected * 26f, safeArea.height);
            var width = Mathf.Min(520f, safeArea.width);
            // Screen.height minus safeArea.yMax converts the bottom-origin safe area to IMGUI's
            // top-origin space. The 0.35 factor places the box a little above vertical center.
            GUILayout.BeginArea(new Rect(safeArea.x + (safeArea.width - width) * 0.5f,
                                         Screen.height - safeArea.yMax + (safeArea.height - height) * 0.35f, width, height),
                                GUI.skin.box);
            GUILayout.Label("WARMUP", JoinTitleStyle());
            GUILayout.Label("Move and look freely. Orders, voice, simulation, AI and the match clock begin after the countdown.", JoinSubtitleStyle());
            GUILayout.Space(8f);
            var humans = 0;
            for (var index = 0; index < connected; index++) { if (LocalRosterPresence[index] == SlotPresence.Human) { humans++; } }
            GUILayout.Label($"Chiefs connected: {humans}/{LocalTargetPlayerCount}", JoinStatusHeadingStyle());
            for (var index = 0; index < connected; index++)
            {
                // A missing or blank color key falls back to the faction's default key.
                var color = index < LocalRosterColorKeys.Length && !string.IsNullOrWhiteSpace(LocalRosterColorKeys[index])
                    ? LocalRosterColorKeys[index] : MultiplayerSession.ColorKeyForFaction(index);
                var state = RosterStateText(LocalRosterNames[index], LocalRosterPresence[index]);
                GUILayout.Label($"{DisplayColorName(color)} (slot {index + 1}): {state}", JoinFieldLabelStyle());
            }
            DrawWarmupAiStack();
            GUILayout.FlexibleSpace();
            if (LocalSessionPhase == SessionPhase.Countdown)
            {
                // The countdown shows a whole number from 1 to 5, rounded up. 0.2 s remaining
                // shows 1, and 7.4 s shows 5.
                GUILayout.Label(Mathf.Clamp(Mathf.CeilToInt((float)LocalCountdownRemaining), 1, 5).ToString(), new GUIStyle(JoinTitleStyle()) { fontSize = 54 });
            }
            else
            {
                // Waiting count, never negative: a target of 4 with 1 human reads "Waiting for 3
                // more chiefs…".
                var needed = Math.Max(0, LocalTargetPlayerCount - humans);
                GUILayout.Label(needed == 1 ? "Waiting for 1 more chief…" : $"Waiting for {needed} more chiefs…", JoinSubtitleStyle());
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Names the AI engines the session applies, highlighted when any role is overridden.
        /// </summary>
        private static void DrawWarmupAiStack()
        {
            // Falls back to the default stack when no applied stack has been published yet.
            var stack = IxdaNo.AiModelConfigState.AppliedStack ?? IxdaNo.AiModelStack.CreateDefault();
            var style = JoinFieldLabelStyle();
            // Changing the color here is safe because JoinFieldLabelStyle returns a new style each
            // call.
            if (stack.OverrideCount > 0) { style.normal.textColor = AiModelPickerUi.OverrideAccent; }
            GUILayout.Space(4f);
            GUILayout.Label("AI stack: " + IxdaNo.AiConfigLog.Summary(stack), style);
        }

        private static string RosterStateText(string playerName, SlotPresence presence)
        {
            // Human and Disconnected slots show the name, or "Chief" when it is blank. Any other
            // presence reads as an empty slot.
            var name = string.IsNullOrWhiteSpace(playerName) ? "Chief" : playerName;
            if (presence == SlotPresence.Human) { return $"{name} [Connected]"; }
            return presence == SlotPresence.Disconnected
                ? $"{name} [Disconnected]"
                : "Empty [Waiting for chief]";
        }

        private static string DisplayColorName(string colorKey)
        {
            // Capitalizes only the first character, so "teal" displays as "Teal". An empty key
            // shows "Faction".
            return string.IsNullOrEmpty(colorKey)
                ? "Faction"
                : char.ToUpperInvariant(colorKey[0]) + colorKey.Substring(1);
        }

        private void OnGUI()
        {
            // The checks run in this order: hidden HUD, server or unconfigured process, no modal
            // (draw the warmup overlay instead), and another modal on top.
            if (IxdaNo.ContentCaptureState.HudHidden) { return; }
            if (_configuration == null || _configuration.IsServer) { return; }
            if (!_showJoinUi && !_showSoloReconnectUi) { DrawWarmupOverlay(); return; }
            if (!IxdaNo.LocalInputModalGate.IsTopmost(IxdaNo.LocalInputModal.MultiplayerJoin)) { return; }
            var previousColor = GUI.color;
            // A translucent black layer darkens the full screen behind the window.
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousColor;
            var layout = CurrentLayout();
            var previousMatrix = GUI.matrix;
            // Everything below is drawn in the layout's virtual coordinates, scaled and offset by
            // this matrix, which is restored after the window.
            GUI.matrix = Matrix4x4.TRS(
                new Vector3(layout.PixelOriginX, layout.PixelOriginY, 0f),
                Quaternion.identity,
                new Vector3(layout.Scale, layout.Scale, 1f));

            // IMGUI rectangles live in the layout's virtual coordinate space so the whole form is
            // scaled and letterboxed together; height is clamped to the virtual viewport and its
            // inner body scrolls.
            var panel = layout.ModalPanel;
            // 16 px margin on each side of the virtual viewport, with the window centered.
            var windowWidth = Mathf.Min(panel.Width, layout.Viewport.Width - 32f);
            var windowHeight = Mathf.Min(panel.Height, layout.Viewport.Height - 32f);
            _joinWindowRect = new Rect((layout.Viewport.Width - windowWidth) * 0.5f,
                                       (layout.Viewport.Height - windowHeight) * 0.5f,
                                       windowWidth, windowHeight);
            // The solo reconnect window takes precedence when both flags are set.
            _joinWindowRect = _showSoloReconnectUi
                ? GUI.Window(SoloReconnectWindowId, _joinWindowRect, DrawSoloReconnectWindow, "UNCLE LANMERA - ONLINE SOLO")
                : GUI.Window(JoinWindowId, _joinWindowRect, DrawJoinWindow, "UNCLE LANMERA - MULTIPLAYER PLAYTEST");
            GUI.matrix = previousMatrix;
        }

        private void DrawSoloReconnectWindow(int id)
        {
            GUILayout.Space(18f);
            GUILayout.Label("CONNECTION LOST", JoinTitleStyle());
            GUILayout.Space(12f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label("STATUS", JoinStatusHeadingStyle());
            GUILayout.Label(string.IsNullOrWhiteSpace(_status) ? "The island connection was lost." : _status,
                            JoinStatusStyle());
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            DrawJoinSeparator();
            var previousEnabled = GUI.enabled;
            // Reconnect works only while Netcode is not listening, so it cannot start a second
            // client over a live one.
            GUI.enabled = previousEnabled && _networkManager != null && !_networkManager.IsListening;
            if (GUILayout.Button("Reconnect", JoinPrimaryButtonStyle(), GUILayout.Height(42f))) { Connect(); }
            GUI.enabled = previousEnabled;
            if (GUILayout.Button("Quit to Desktop", GUILayout.Height(34f))) { RequestQuit(); }
        }

        private void DrawJoinWindow(int id)
        {
            // A submit key press is consumed before any control is drawn, so the text fields do
            // not take it and it can act as Join.
            var submitPressed = IsSubmitKey(Event.current);
            if (submitPressed) { Event.current.Use(); }
            GUILayout.Space(12f);
            GUILayout.Label("JOIN SESSION", JoinTitleStyle());
            GUILayout.Label("Take command of one tribe on the shared island. Choose a two-, three-, or four-player session on the always-on playtest server.", JoinSubtitleStyle());
            GUILayout.Space(8f);
            // The scroll body gets the window height minus 200 px for the fixed header and footer,
            // but at least 150 px.
            _joinScroll = GUILayout.BeginScrollView(_joinScroll, GUILayout.Height(Mathf.Max(150f, _joinWindowRect.height - 200f)));
            GUILayout.Label("Name", JoinFieldLabelStyle());
            _playerName = GUILayout.TextField(_playerName ?? string.Empty, 32, GUILayout.Height(30f));
            GUILayout.Space(4f);
            GUILayout.Label("Server", JoinFieldLabelStyle());
            _address = GUILayout.TextField(_address ?? string.Empty, 128, GUILayout.Height(30f));
            GUILayout.Space(4f);
            GUILayout.Label("Session Size", JoinFieldLabelStyle());
            // The grid index is the count minus 2. Picking "3 Players" gives index 1, which maps
            // back to 3.
            var selected = GUILayout.SelectionGrid(
                _requestedPlayerCount - 2,
                new[] { "2 Players", "3 Players", "4 Players" },
                3,
                GUILayout.Height(34f)) + 2;
            if (MultiplayerSession.IsSupportedPlayerCount(selected) && selected != _requestedPlayerCount)
            {
                _requestedPlayerCount = selected;
                PlayerPrefs.SetInt(PlayerCountKey, _requestedPlayerCount);
                PlayerPrefs.Save();
                _status = $"Ready to request a {_requestedPlayerCount}-player session. " +
                          "If a session is already active, its size stays locked.";
            }
            GUILayout.Space(4f);
            AiModelPickerUi.Draw(_aiSelection, ref _aiPanelExpanded, IxdaNo.AiKeyAvailability.Probe);
            GUILayout.Space(4f);
            GUILayout.Label("4-digit Invite Code", JoinFieldLabelStyle());
            // The field accepts four characters, and JoinCodeInput.Sanitize filters what was
            // typed.
            _inviteCode = JoinCodeInput.Sanitize(
                GUILayout.TextField(_inviteCode ?? string.Empty, 4, GUILayout.Height(30f)));
            GUILayout.Space(14f);
            // False while Netcode is listening, meaning a connection is in progress or live. This
            // disables Join and turns the status line into a wait message.
            var canConnectNow = _networkManager != null && !_networkManager.IsListening;
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label("STATUS", JoinStatusHeadingStyle());
            GUILayout.Label(ActionableStatusText(canConnectNow), JoinStatusStyle());
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            DrawJoinSeparator();
            var previousEnabled = GUI.enabled;
            GUI.enabled = previousEnabled && canConnectNow;
            var connectPressed = GUILayout.Button("Join Session", JoinPrimaryButtonStyle(), GUILayout.Height(42f));
            // Submit goes through the same guard as the button, so Enter cannot connect while
            // Netcode is busy.
            if (canConnectNow && (connectPressed || submitPressed)) { Connect(); }
            GUI.enabled = previousEnabled;
            if (GUILayout.Button("Quit to Desktop", GUILayout.Height(34f))) { _quitRequested = true; }
        }

        private static void DrawJoinSeparator()
        {
            GUILayout.Space(6f);
            GUI.Box(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), GUIContent.none);
            GUILayout.Space(6f);
        }
        private static bool IsSubmitKey(Event current) =>
            current != null && current.type == EventType.KeyDown &&
            (current.keyCode == KeyCode.Return || (int)current.keyCode == 271);

        /// <summary>
        /// The fixed wait message overrides any status, and the generic prompt appears only when
        /// the status is blank.
        /// </summary>
        private string ActionableStatusText(bool canConnect)
        {
            if (!canConnect) { return "Connecting to the server. Please wait…"; }
            if (!string.IsNullOrWhiteSpace(_status)) { return _status; }
            return "Review the details above, then choose Join Session.";
        }

        private static IxdaNo.PlaytestUiLayout CurrentLayout()
        {
            // The safe area is converted to top-left origin, as in DrawWarmupOverlay.
            var safe = Screen.safeArea;
            return IxdaNo.PlaytestUiLayout.Calculate(Screen.width, Screen.height,
                new IxdaNo.PlaytestUiRect(safe.x, Screen.height - safe.yMax, safe.width, safe.height));
        }

        /// <summary>
        /// Each style getter builds a fresh GUIStyle, so a caller may change one, as
        /// DrawWarmupAiStack does, without affecting other labels.
        /// </summary>
        private static GUIStyle JoinTitleStyle() => new(GUI.skin.label)
        { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 24,
          normal = { textColor = new Color(0.96f, 0.79f, 0.40f) } };

        private static GUIStyle JoinSubtitleStyle() => new(GUI.skin.label)
        { alignment = TextAnchor.UpperCenter, fontSize = 13, wordWrap = true,
          normal = { textColor = new Color(0.78f, 0.76f, 0.70f) } };

        private static GUIStyle JoinFieldLabelStyle() => new(GUI.skin.label)
        { fontStyle = FontStyle.Bold, fontSize = 12,
          normal = { textColor = new Color(0.90f, 0.87f, 0.78f) } };

        private static GUIStyle JoinPrimaryButtonStyle() => new(GUI.skin.button)
        { fontStyle = FontStyle.Bold, fontSize = 15 };

        private static GUIStyle JoinStatusHeadingStyle() => new(GUI.skin.label)
        { fontStyle = FontStyle.Bold, fontSize = 11,
          normal = { textColor = new Color(0.96f, 0.79f, 0.40f) } };

        private static GUIStyle JoinStatusStyle() => new(GUI.skin.label)
        { fontSize = 12, wordWrap = true,
          normal = { textColor = new Color(0.82f, 0.80f, 0.74f) } };

        /// <summary>
        /// Only logs at error level. Each caller returns straight after the call.
        /// </summary>
        private void FailServer(string reason)
        {
            Debug.LogError($"[multiplayer] server startup failed: {reason}");
        }
        /// <summary>
        /// The byte arrays are compared over their full length, with differences collected by
        /// OR-ing the XORs. The time taken does not depend on where the first mismatch is. "1234"
        /// against "1244" leaves a nonzero difference, and a length mismatch returns false at once.
        /// </summary>
        private static bool ConstantTimeEquals(string expected, string supplied)
        {
            var expectedBytes = Encoding.UTF8.GetBytes(expected ?? string.Empty);
            var suppliedBytes = Encoding.UTF8.GetBytes(supplied ?? string.Empty);
            if (expectedBytes.Length != suppliedBytes.Length) { return false; }
            var difference = 0;
            for (var index = 0; index < expectedBytes.Length; index++) { difference |= expectedBytes[index] ^ suppliedBytes[index]; }
            return difference == 0;
        }
        private static bool IsLoopback(string address) => string.Equals(address, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                                                          string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase) ||
                                                          string.Equals(address, "::1", StringComparison.OrdinalIgnoreCase);
        private void OnDestroy()
        {
            // App quit while still alive from the players' point of view: release the ticket.
            EndSoloTicketKeepalive(release: true);
            // Lowers the modal gate so a destroyed bootstrap cannot leave input blocked.
            IxdaNo.LocalInputModalGate.Set(IxdaNo.LocalInputModal.MultiplayerJoin, false);
            if (Instance == this) { Instance = null; }
            UnregisterAssignmentHandler();
            // Without a NetworkManager (startup never ran StartConfigured), there are no callbacks
            // to remove.
            if (_networkManager == null) { return; }
            _networkManager.OnClientConnectedCallback -= OnClientConnected;
            _networkManager.OnClientDisconnectCallback -= OnClientDisconnected;
            _networkManager.OnClientStarted -= OnClientStarted;
        }

        /// <summary>
        /// Approved decisions waiting for OnClientConnected, keyed by client network id.
        /// </summary>
        private readonly Dictionary<ulong, JoinDecision> _pendingDecisions = new();
        /// <summary>
        /// Clients that announced a deliberate departure through the leave-intent message. The
        /// server disconnect callback cannot tell a lost connection from a deliberate departure.
        /// </summary>
        private readonly HashSet<ulong> _pendingDeliberateLeaves = new();
        /// <summary>
        /// Checked in ApproveConnection before the payload is parsed, and cleared when the server
        /// transport is recycled.
        /// </summary>
        private readonly AdmissionRateLimiter _admissionRateLimiter = new(30, 2, 10f);
        private string _inviteCode = string.Empty;
        /// <summary>
        /// Two players until StartConfigured applies the configured or saved count.
        /// </summary>
        private int _requestedPlayerCount = 2;
        /// <summary>
        /// Shown on the join form until a connect attempt or the size selector replaces it.
        /// </summary>
        private string _status = "Enter the session details your host shared with you, then choose Join Session.";
        private readonly IxdaNo.AiSelectionState _aiSelection = new();
        /// <summary>
        /// Authoritative simulation speed multiplier for loopback automation. Values above one are
        /// development-only and apply only when secure transport is not required.
        /// </summary>
        public static float ServerSimulationSpeed { get; private set; } = 1f;
        /// <summary>
        /// Static, so RequestQuit and ConsumeQuitRequest work with or without an instance.
        /// </summary>
        private static bool _quitRequested;
        /// <summary>
        /// Guards EnsureInstalled, reset only by ResetProcessState.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// A client configuration held for the session-start menu until StartMultiplayerClient or
        /// StartOnlineSoloClient clears it.
        /// </summary>
        private static MultiplayerConfiguration _deferredClientConfiguration;
        /// <summary>
        /// Set when a transport recycle is queued, so further disconnects do not queue another
        /// while one is pending.
        /// </summary>
        private bool _transportRecycleQueued;

        /// <summary>
        /// Static ticket state, so StartOnlineSoloClient can fill it before the instance exists.
        /// </summary>
        private static string _soloTicketAllocatorUrl = string.Empty;
        private static string _soloTicketToken = string.Empty;
        private static string _soloTicketId = string.Empty;
        private static long _soloTicketExpiresAtEpochS;
        /// <summary>
        /// The running renewal coroutine, kept so EndSoloTicketKeepalive can stop it.
        /// </summary>
        private Coroutine _soloTicketKeepalive;
    }
}
