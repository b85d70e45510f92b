using System;

namespace IxdaNo
{
    /// <summary>
    /// Everything that may begin a session without the start menu.
    /// <para>
    /// Without any of these the player starts a session from the menu.
    /// </para>
    /// </summary>
    public readonly struct SessionStartInputs
    {
        public SessionStartInputs(bool isDedicatedServer, bool autoJoin, bool commandLineSinglePlayer, string autoStartEnvironmentValue, bool editorAutoStartSinglePlayer)
        {
            IsDedicatedServer = isDedicatedServer;
            AutoJoin = autoJoin;
            CommandLineSinglePlayer = commandLineSinglePlayer;
            AutoStartEnvironmentValue = autoStartEnvironmentValue;
            EditorAutoStartSinglePlayer = editorAutoStartSinglePlayer;
        }

        public bool IsDedicatedServer { get; }
        public bool AutoJoin { get; }
        public bool CommandLineSinglePlayer { get; }
        public string AutoStartEnvironmentValue { get; }
        public bool EditorAutoStartSinglePlayer { get; }
    }

    public readonly struct SessionStartPlan
    {
        public SessionStartPlan(SessionStartMode mode, SessionStartBypass bypass)
        {
            Mode = mode;
            Bypass = bypass;
        }

        public SessionStartMode Mode { get; }
        public SessionStartBypass Bypass { get; }

        public bool RequiresMenu => Mode == SessionStartMode.Menu;
        public bool IsBypassed => Bypass != SessionStartBypass.None;

        public static SessionStartPlan Menu() => new SessionStartPlan(
            SessionStartMode.Menu, SessionStartBypass.None);
    }

    public static class SessionStartPlanner
    {
        public const string AutoStartEnvironmentVariable = "LANMERA_AUTOSTART";
        public const string SinglePlayerFlag = "--singleplayer";
        public const string OfflineFlag = "--offline";

        /// <summary>
        /// Dedicated server and auto-join are checked first. Single player needs an affirmative
        /// request, so stray text in a machine-set variable can never begin a session.
        /// </summary>
        public static SessionStartPlan Resolve(SessionStartInputs inputs)
        {
            // Order matters: a dedicated server outranks auto-join, and both outrank every
            // single-player source.
            if (inputs.IsDedicatedServer)
            {
                return new SessionStartPlan(SessionStartMode.DedicatedServer, SessionStartBypass.DedicatedServer);
            }
            if (inputs.AutoJoin)
            {
                return new SessionStartPlan(SessionStartMode.MultiplayerJoin, SessionStartBypass.AutoJoin);
            }
            if (inputs.CommandLineSinglePlayer)
            {
                return new SessionStartPlan(SessionStartMode.SinglePlayer, SessionStartBypass.CommandLineFlag);
            }
            // The variable starts single player only on an exact listed word, any case, trimmed;
            // anything else falls through.
            if (IsSinglePlayerAutoStart(inputs.AutoStartEnvironmentValue))
            {
                return new SessionStartPlan(SessionStartMode.SinglePlayer, SessionStartBypass.EnvironmentVariable);
            }
            // The editor preference comes last, so a flag or the variable is the bypass recorded
            // when both are present.
            if (inputs.EditorAutoStartSinglePlayer)
            {
                return new SessionStartPlan(SessionStartMode.SinglePlayer, SessionStartBypass.EditorPreference);
            }
            return SessionStartPlan.Menu();
        }

        public static bool IsSinglePlayerAutoStart(string value)
        {
            string requested = (value ?? string.Empty).Trim();
            return requested.Equals("singleplayer", StringComparison.OrdinalIgnoreCase)
                || requested.Equals("single-player", StringComparison.OrdinalIgnoreCase)
                || requested.Equals("single_player", StringComparison.OrdinalIgnoreCase)
                || requested.Equals("single", StringComparison.OrdinalIgnoreCase)
                || requested.Equals("solo", StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasSinglePlayerFlag(string[] arguments)
        {
            if (arguments == null)
            {
                return false;
            }
            foreach (string argument in arguments)
            {
                // Whole-argument matches only, in any case; "--offline" is accepted as the same
                // request as "--singleplayer".
                if (string.Equals(argument, SinglePlayerFlag, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(argument, OfflineFlag, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Whether a session uses the local authority harness: only in the editor, and never for an
    /// auto-join or a dedicated server.
    /// </summary>
    public static class LocalSessionPolicy
    {
        public static bool UseLocalAuthorityHarness(SessionStartBypass bypass, bool isEditor) =>
            isEditor && bypass != SessionStartBypass.AutoJoin && bypass != SessionStartBypass.DedicatedServer;
    }

    /// <summary>
    /// Single owner of the start-menu mode choice and of the log line that says how a session
    /// began.
    /// </summary>
    public sealed class SessionStartState
    {
        public SessionStartState(SessionStartPlan plan)
        {
            Mode = plan.Mode;
            Bypass = plan.Bypass;
            // The highlight always starts on single player, even when a bypass already set a
            // non-menu mode.
            HighlightedChoice = SessionStartMode.SinglePlayer;
        }

        public SessionStartState() : this(SessionStartPlan.Menu())
        {
        }

        public SessionStartMode Mode { get; private set; }
        public SessionStartBypass Bypass { get; private set; }

        /// <summary>
        /// The choice <see cref="ChooseHighlighted"/> applies; starts at single player.
        /// Independent of <see cref="Mode"/>, so moving the highlight never chooses anything.
        /// </summary>
        public SessionStartMode HighlightedChoice { get; private set; }

        public bool IsMenuOpen => Mode == SessionStartMode.Menu;

        /// <summary>
        /// Whether a mode other than the menu is set, by a bypass or a menu choice.
        /// </summary>
        public bool HasStarted => Mode != SessionStartMode.Menu;
        public bool IsLocalSessionActive => Mode == SessionStartMode.SinglePlayer;

        /// <summary>
        /// Moves the highlight to single player or multiplayer while the menu is open; false when
        /// nothing changed.
        /// </summary>
        public bool Highlight(SessionStartMode choice)
        {
            // Only the two menu choices can be highlighted, and only while the menu is open;
            // moving to the current choice reports no change.
            if (!IsMenuOpen || (choice != SessionStartMode.SinglePlayer && choice != SessionStartMode.MultiplayerJoin)
                || HighlightedChoice == choice)
            {
                return false;
            }
            HighlightedChoice = choice;
            return true;
        }

        public bool ChooseSinglePlayer() => Choose(SessionStartMode.SinglePlayer);
        public bool ChooseMultiplayer() => Choose(SessionStartMode.MultiplayerJoin);
        public bool ChooseHighlighted() => Choose(HighlightedChoice);

        private bool Choose(SessionStartMode mode)
        {
            // Once a mode is set the menu is closed, so a second choice is refused and the first
            // one stands.
            if (!IsMenuOpen || (mode != SessionStartMode.SinglePlayer && mode != SessionStartMode.MultiplayerJoin))
            {
                return false;
            }

            Mode = mode;
            return true;
        }

        public string LogLine => LogLineFor(Mode, Bypass);

        /// <summary>
        /// <c>[session] mode=... [bypass=...]</c> — the same form for a bypass start and a
        /// menu-chosen start.
        /// </summary>
        public static string LogLineFor(SessionStartMode mode, SessionStartBypass bypass)
        {
            string line = "[session] mode=" + ModeToken(mode);
            string source = BypassToken(bypass);
            // Menu-chosen starts keep Bypass None, so their log line has no bypass part:
            // "[session] mode=multiplayer".
            return source == null ? line : line + " bypass=" + source;
        }

        public static string ModeToken(SessionStartMode mode)
        {
            switch (mode)
            {
                case SessionStartMode.SinglePlayer:
                    return "singleplayer";
                case SessionStartMode.MultiplayerJoin:
                    return "multiplayer";
                case SessionStartMode.DedicatedServer:
                    return "server";
                default:
                    // Any unlisted mode logs as "menu".
                    return "menu";
            }
        }

        public static string BypassToken(SessionStartBypass bypass)
        {
            switch (bypass)
            {
                case SessionStartBypass.CommandLineFlag:
                    return "flag";
                case SessionStartBypass.EnvironmentVariable:
                    return "env";
                case SessionStartBypass.EditorPreference:
                    return "editor-pref";
                case SessionStartBypass.AutoJoin:
                    return "autojoin";
                case SessionStartBypass.DedicatedServer:
                    return "server";
                default:
                    return null;
            }
        }
    }
}
