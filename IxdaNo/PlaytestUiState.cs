/*
 * Pure HUD and menu state for a playtest session. PlaytestUiLayout.Calculate fits a 1280x720
 * virtual canvas into the display's safe area and places fixed panes in virtual units, and
 * ToPixels maps any of those rects back to screen pixels. The row and status structs carry display
 * values with null strings turned into empty ones and counts clamped at zero, and PlaytestUiModel
 * gathers them into one snapshot. PlaytestUiNavigation is a reducer: each call takes the current
 * menu state and an action and returns a new immutable state, so callers must keep its result.
 */
using System;
using IxdaNo;
using System.Collections.Generic;

namespace IxdaNo
{
    public readonly struct PlaytestUiRect
    {
        /// <summary>
        /// Only width and height are clamped at zero; X and Y may be negative, so a rect can sit
        /// partly off the canvas. E.g. (5, 5, -10, 20) gets Width 0 and Right 5.
        /// </summary>
        public PlaytestUiRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = Math.Max(0f, width);
            Height = Math.Max(0f, height);
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float Right => X + Width;
        public float Bottom => Y + Height;
        /// <summary>
        /// Inclusive on every edge, so a rect contains itself and any rect sharing its border from
        /// inside.
        /// </summary>
        public bool Contains(PlaytestUiRect other) =>
            other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;
        /// <summary>
        /// Strict comparisons: two rects that only share an edge, such as one ending at X 100 and
        /// one starting there, do not overlap.
        /// </summary>
        public bool Overlaps(PlaytestUiRect other) =>
            X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;
    }

    /// <summary>Resolution-independent layout in a 1280x720 virtual viewport.</summary>
    public sealed class PlaytestUiLayout
    {
        public const float ReferenceWidth = 1280f;
        public const float ReferenceHeight = 720f;

        /// <summary>Gap kept between the virtual panes and the viewport edges.</summary>
        private const float Margin = 16f;

        /// <summary>
        /// Private, so Calculate is the only way to build a layout and every property is set in its
        /// initializer.
        /// </summary>
        private PlaytestUiLayout()
        {
        }

        /// <summary>
        /// Pixels per virtual unit, chosen by Calculate and multiplied in by ToPixels.
        /// </summary>
        public float Scale { get; private set; }
        /// <summary>
        /// Top-left corner of the safe area in pixels; ToPixels adds it so virtual (0,0) lands on
        /// the safe area's corner rather than the screen's.
        /// </summary>
        public float PixelOriginX { get; private set; }
        public float PixelOriginY { get; private set; }
        /// <summary>
        /// Virtual size of the whole safe area: one side is exactly 1280 or 720 and the other is at
        /// least its reference size.
        /// </summary>
        public PlaytestUiRect Viewport { get; private set; }
        public PlaytestUiRect TopBar { get; private set; }
        public PlaytestUiRect TranscriptPanel { get; private set; }
        public PlaytestUiRect TribePanel { get; private set; }
        public PlaytestUiRect IslandPanel { get; private set; }
        public PlaytestUiRect RosterStrip { get; private set; }
        public PlaytestUiRect CommandToast { get; private set; }
        public PlaytestUiRect ModalPanel { get; private set; }


        /// <summary>
        /// Treats the whole screen as the safe area, so the pixel origin is (0,0).
        /// </summary>
        public static PlaytestUiLayout Calculate(int pixelWidth, int pixelHeight) =>
            Calculate(pixelWidth, pixelHeight, new PlaytestUiRect(0f, 0f, pixelWidth, pixelHeight));

        /// <summary>
        /// Sizes the HUD to the SAFE area (the display minus any notch/cutout inset), scale and
        /// virtual viewport both, and uses the safe area's corner as the pixel origin.
        /// </summary>
        public static PlaytestUiLayout Calculate(int pixelWidth, int pixelHeight, PlaytestUiRect safeAreaPixels)
        {
            // In this overload the screen size is only validated; scale and viewport come from the
            // safe area alone.
            if (pixelWidth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pixelWidth));
            }
            if (pixelHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pixelHeight));
            }
            // A zero-size safe area would make the scale zero and the divisions below yield
            // infinity or NaN; negative sizes cannot reach here because the rect constructor
            // clamps them.
            if (safeAreaPixels.Width <= 0f || safeAreaPixels.Height <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(safeAreaPixels));
            }

            // The smaller ratio keeps the whole 1280x720 canvas visible. E.g. a 2560x1080 safe
            // area gives min(2, 1.5) = 1.5 and a 1706.67x720 viewport; 1920x1080 gives 1.5 and
            // exactly 1280x720.
            float scale = Math.Min(
                safeAreaPixels.Width / ReferenceWidth,
                safeAreaPixels.Height / ReferenceHeight);
            float width = safeAreaPixels.Width / scale;
            float height = safeAreaPixels.Height / scale;
            var viewport = new PlaytestUiRect(0f, 0f, width, height);

            // The 94-unit roster strip ends one margin above the bottom; at 720 tall it starts at
            // 720 - 16 - 94 = 610.
            float rosterY = height - Margin - 94f;
            // Also the top Y of the transcript, tribe and island panels: the top bar ends at 16 +
            // 40 = 56, so 72 leaves one margin below it.
            float rosterHeight = 72f;
            // At 1280 wide, 0.42 x 1280 = 537.6, so the 520 cap applies.
            float transcriptWidth = Math.Min(520f, width * 0.42f);
            // Right column is 316 wide and one margin from the right edge: 1280 - 16 - 316 = 948.
            float rightPanelX = width - Margin - 316f;
            // Side panels run from Y 72 to one margin above the roster: 610 - 16 - 72 = 522,
            // ending at 594.
            float panelsHeight = rosterY - Margin - rosterHeight;
            // The toast fills the gap between transcript and right column: at 1280 wide it starts
            // at 16 + 520 + 16 = 552 and gets 948 - 16 - 552 = 380 units; the clamp turns a
            // crowded gap into zero width.
            float toastX = Margin + transcriptWidth + Margin;
            float toastWidth = Math.Max(0, rightPanelX - Margin - toastX);

            // Island panel sits one margin below the 188-tall tribe panel (72 + 188 + 16 = 276);
            // the 44-tall toast ends one margin above the roster (Y 550 at 720 tall); the modal is
            // centered, at (380, 145) on 1280x720.
            return new PlaytestUiLayout
            {
                Scale = scale,
                PixelOriginX = safeAreaPixels.X,
                PixelOriginY = safeAreaPixels.Y,
                Viewport = viewport,
                TopBar = new PlaytestUiRect(Margin, Margin, width - Margin * 2f, 40f),
                TranscriptPanel = new PlaytestUiRect(
                    Margin,
                    rosterHeight,
                    transcriptWidth,
                    panelsHeight
                ),
                TribePanel = new PlaytestUiRect(rightPanelX, rosterHeight, 316f, 188f),
                IslandPanel = new PlaytestUiRect(rightPanelX, rosterHeight + 188f + Margin, 316f, 120f),
                RosterStrip = new PlaytestUiRect(Margin, rosterY, width - Margin * 2f, 94f),
                CommandToast = new PlaytestUiRect(
                    toastX,
                    rosterY - Margin - 44f,
                    toastWidth,
                    44f
                ),
                ModalPanel = new PlaytestUiRect((width - 520f) * 0.5f, (height - 430f) * 0.5f, 520f, 430f)
            };
        }

        /// <summary>
        /// Position and size scale by the same factor, then the safe-area corner is added. E.g.
        /// Scale 1.5 and origin (40, 0) turn (16, 16, 100, 40) into (64, 24, 150, 60).
        /// </summary>
        public PlaytestUiRect ToPixels(PlaytestUiRect virtualRect) => new PlaytestUiRect(
            PixelOriginX + virtualRect.X * Scale,
            PixelOriginY + virtualRect.Y * Scale,
            virtualRect.Width * Scale,
            virtualRect.Height * Scale
        );
    }

    /// <summary>
    /// Constructed rows never hold null strings; a default value of this struct still does, since
    /// no constructor runs for it.
    /// </summary>
    public readonly struct PlaytestTranscriptRow
    {
        public PlaytestTranscriptRow(string speaker, string text, double timeSeconds, bool isPlayer)
        {
            Speaker = speaker ?? "";
            Text = text ?? "";
            TimeSeconds = timeSeconds;
            IsPlayer = isPlayer;
        }

        public string Speaker { get; }
        public string Text { get; }
        public double TimeSeconds { get; }
        public bool IsPlayer { get; }
    }

    /// <summary>
    /// Null strings become empty and a negative carried amount reads as zero.
    /// </summary>
    public readonly struct PlaytestRosterRow
    {
        public PlaytestRosterRow(string name, string role, bool isSpeaking, string task, string target, string carriedResource, int carriedAmount)
        {
            Name = name ?? "";
            Role = role ?? "";
            IsSpeaking = isSpeaking;
            Task = task ?? "";
            Target = target ?? "";
            CarriedResource = carriedResource ?? "";
            CarriedAmount = Math.Max(0, carriedAmount);
        }

        public string Name { get; }
        public string Role { get; }
        public bool IsSpeaking { get; }
        public string Task { get; }
        public string Target { get; }
        public string CarriedResource { get; }
        public int CarriedAmount { get; }
    }

    /// <summary>
    /// Resource counts are clamped at zero; FactionId is kept as given.
    /// </summary>
    public readonly struct PlaytestFactionStatus
    {
        public PlaytestFactionStatus(int factionId, string presence, int berries, int wood, int meat, string fire, string scenarioBeat)
        {
            FactionId = factionId;
            Presence = presence ?? "";
            Berries = Math.Max(0, berries);
            Wood = Math.Max(0, wood);
            Meat = Math.Max(0, meat);
            Fire = fire ?? "";
            ScenarioBeat = scenarioBeat ?? "";
        }

        public int FactionId { get; }
        public string Presence { get; }
        public int Berries { get; }
        public int Wood { get; }
        public int Meat { get; }
        public string Fire { get; }
        public string ScenarioBeat { get; }
    }

    /// <summary>
    /// Remaining counts below zero are shown as zero.
    /// </summary>
    public readonly struct PlaytestIslandStatus
    {
        public PlaytestIslandStatus(string timeOfDay, int berriesRemaining, int woodRemaining, int boarsRemaining)
        {
            TimeOfDay = timeOfDay ?? "";
            BerriesRemaining = Math.Max(0, berriesRemaining);
            WoodRemaining = Math.Max(0, woodRemaining);
            BoarsRemaining = Math.Max(0, boarsRemaining);
        }

        public string TimeOfDay { get; }
        public int BerriesRemaining { get; }
        public int WoodRemaining { get; }
        public int BoarsRemaining { get; }
    }

    /// <summary>
    /// Flags are kept as given; each text field is turned from null into empty.
    /// </summary>
    public readonly struct PlaytestConnectionStatus
    {
        public PlaytestConnectionStatus(bool isMultiplayer, bool showJoin, bool canJoin, string phase, string playerName, string serverAddress, string inviteCode, string message)
        {
            IsMultiplayer = isMultiplayer;
            ShowJoin = showJoin;
            CanJoin = canJoin;
            Phase = phase ?? "";
            PlayerName = playerName ?? "";
            ServerAddress = serverAddress ?? "";
            InviteCode = inviteCode ?? "";
            Message = message ?? "";
        }

        public bool IsMultiplayer { get; }
        public bool ShowJoin { get; }
        public bool CanJoin { get; }
        public string Phase { get; }
        public string PlayerName { get; }
        public string ServerAddress { get; }
        public string InviteCode { get; }
        public string Message { get; }
    }

    public readonly struct PlaytestTelemetryStatus
    {
        public PlaytestTelemetryStatus(string uploadStatus, string playerName, string sessionLabel)
        {
            UploadStatus = uploadStatus ?? "";
            PlayerName = playerName ?? "";
            SessionLabel = sessionLabel ?? "";
        }

        public string UploadStatus { get; }
        public string PlayerName { get; }
        public string SessionLabel { get; }
    }

    /// <summary>
    /// Value snapshot for the session UI.
    /// </summary>
    public sealed class PlaytestUiModel
    {
        /// <summary>
        /// Shared empty arrays, so a fresh model's lists are empty rather than null.
        /// </summary>
        private static readonly PlaytestTranscriptRow[] NoTranscript = Array.Empty<PlaytestTranscriptRow>();
        private static readonly PlaytestRosterRow[] NoRoster = Array.Empty<PlaytestRosterRow>();

        public IReadOnlyList<PlaytestTranscriptRow> Transcript { get; set; } = NoTranscript;
        public IReadOnlyList<PlaytestRosterRow> Roster { get; set; } = NoRoster;
        public PlaytestFactionStatus LocalFaction { get; set; }
        /// <summary>
        /// The struct-typed statuses below start as default values, whose strings are null because
        /// no constructor ran.
        /// </summary>
        public string RivalPresence { get; set; } = "";
        public PlaytestIslandStatus Island { get; set; }
        public PlaytestConnectionStatus Connection { get; set; }
        public PlaytestTelemetryStatus Telemetry { get; set; }
        public bool IsListening { get; set; }
        public float ListeningLevel { get; set; }
        public string CommandStatus { get; set; } = "";
    }

    public readonly struct PlaytestUiNavigationState
    {
        /// <summary>
        /// Focus defaults to false, so building a state from a page alone also drops text focus.
        /// </summary>
        public PlaytestUiNavigationState(PlaytestUiPage page, bool textEntryFocused = false)
        {
            Page = page;
            TextEntryFocused = textEntryFocused;
        }

        public PlaytestUiPage Page { get; }
        public bool TextEntryFocused { get; }
        /// <summary>
        /// Every page but Closed counts as an open menu, Saving included.
        /// </summary>
        public bool IsMenuOpen => Page != PlaytestUiPage.Closed;
        public bool IsSaving => Page == PlaytestUiPage.Saving;
    }

    /// <summary>
    /// Menu page stack. Esc first unfocuses a text field, then walks the pages: a closed menu opens
    /// at the root, the root closes, any other page returns to the root. Nothing changes while saving.
    /// </summary>
    public static class PlaytestUiNavigation
    {
        public static PlaytestUiNavigationState Reduce(PlaytestUiNavigationState state, PlaytestUiNavigationAction action)
        {
            // Saving freezes the state: no action, Escape and BlurTextEntry included, changes
            // anything, and no action here leaves Saving.
            if (state.IsSaving)
            {
                return state;
            }

            // The focus actions keep the page and are the only ones that can set focus to true.
            if (action == PlaytestUiNavigationAction.FocusTextEntry)
            {
                return new PlaytestUiNavigationState(state.Page, textEntryFocused: true);
            }
            if (action == PlaytestUiNavigationAction.BlurTextEntry)
            {
                return new PlaytestUiNavigationState(state.Page, textEntryFocused: false);
            }

            // Every other action rebuilds the state from a page alone, which clears focus: Escape
            // on a focused field ends on the same page unfocused, and an action with no case keeps
            // the page but drops focus.
            var page = action switch
            {
                PlaytestUiNavigationAction.Escape => Escape(state).Page,
                PlaytestUiNavigationAction.OpenRoot => PlaytestUiPage.Root,
                PlaytestUiNavigationAction.OpenMatch => PlaytestUiPage.Match,
                PlaytestUiNavigationAction.OpenDisplay => PlaytestUiPage.Display,
                PlaytestUiNavigationAction.OpenDiagnostics => PlaytestUiPage.Diagnostics,
                PlaytestUiNavigationAction.ConfirmLeave => PlaytestUiPage.ConfirmLeave,
                PlaytestUiNavigationAction.ConfirmQuit => PlaytestUiPage.ConfirmQuit,
                PlaytestUiNavigationAction.BeginSaving => PlaytestUiPage.Saving,
                _ => state.Page,
            };
            return new PlaytestUiNavigationState(page);
        }

        /// <summary>
        /// A focused field is only unfocused on the first press. E.g. Display with focus: Escape
        /// gives Display unfocused, then Root, then Closed; any page other than Closed and Root
        /// returns to Root rather than closing.
        /// </summary>
        private static PlaytestUiNavigationState Escape(PlaytestUiNavigationState state)
        {
            if (state.TextEntryFocused)
            {
                return new PlaytestUiNavigationState(state.Page, textEntryFocused: false);
            }

            return state.Page switch
            {
                PlaytestUiPage.Closed => new PlaytestUiNavigationState(PlaytestUiPage.Root),
                PlaytestUiPage.Root => new PlaytestUiNavigationState(PlaytestUiPage.Closed),
                _ => new PlaytestUiNavigationState(PlaytestUiPage.Root),
            };
        }
    }
}
