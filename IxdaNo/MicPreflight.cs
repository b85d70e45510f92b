using IxdaNo;
using VoiceEngine;

namespace IxdaNo
{
    public readonly struct MicStatusModel
    {
        public MicStatusModel(MicUiSeverity severity, string statusLine, string hint)
        {
            Severity = severity;
            StatusLine = statusLine;
            Hint = hint;
        }

        public MicUiSeverity Severity { get; }
        public string StatusLine { get; }

        /// <summary>Null unless <see cref="Severity"/> is <see cref="MicUiSeverity.Blocking"/>.</summary>
        public string Hint { get; }
    }

    /// <summary>
    /// Turns <see cref="MicSignalVerdict"/> into chief-facing text and traffic-light severity (pure).
    /// <para>A blocking verdict also carries a platform hint on how to let the game use the
    /// microphone; non-blocking verdicts only warn.</para>
    /// </summary>
    public static class MicPreflightUi
    {
        public const string MacHint =
            "On macOS: System Settings → Privacy & Security → Microphone — allow Uncle Lanmera, then press Test mic.";
        public const string WindowsHint =
            "On Windows: Settings → Privacy → Microphone must allow apps, and check the input level in the volume mixer, then press Test mic.";

        /// <summary>
        /// A level above this counts as the microphone having heard speech.
        /// </summary>
        public const float AutoPassLevel = 0.024f;

        public static MicStatusModel Checking() =>
            new MicStatusModel(MicUiSeverity.Checking, "Checking microphone — say a few words…", null);

        public static MicStatusModel Idle() =>
            new MicStatusModel(
                MicUiSeverity.Idle,
                "Mic not tested — speak and the bar below should move, or press Test mic.",
                null);

        public static MicStatusModel Heard(string deviceName) =>
            new MicStatusModel(MicUiSeverity.Ok, "✓ Mic hears you — " + DeviceLabel(deviceName), null);

        public static MicStatusModel Compose(
            MicSignalVerdict verdict,
            string deviceName,
            string detail,
            bool isMacOs)
        {
            // Caller detail replaces the stock description of the verdict, but the severity still
            // comes from the verdict alone.
            string line = string.IsNullOrEmpty(detail) ? MicSignalCheck.Describe(verdict) : detail;
            if (verdict == MicSignalVerdict.Ok)
            {
                return new MicStatusModel(MicUiSeverity.Ok, "✓ Mic OK — " + DeviceLabel(deviceName), null);
            }

            if (!MicSignalCheck.IsBlocking(verdict))
            {
                // The hardware heard something; non-blocking verdicts are shown as a warning only.
                return new MicStatusModel(MicUiSeverity.Warning, "Mic warning — " + line, null);
            }

            // Only this path sets a hint, which keeps the Hint-is-null-unless-blocking rule of
            // MicStatusModel.
            return new MicStatusModel(
                MicUiSeverity.Blocking,
                "Mic problem — " + line,
                isMacOs ? MacHint : WindowsHint);
        }

        public static string DeviceLabel(string deviceName) =>
            string.IsNullOrEmpty(deviceName) ? "default device" : deviceName;
    }

    /// <summary>Start-match gate — pure; a blocking preflight needs a second press to start.</summary>
    public sealed class MicStartGate
    {
        public const string ConfirmPrompt =
            "Lanmera cannot hear you, chief — start anyway? Press the button again to begin without voice.";

        public bool ConfirmPending { get; private set; }

        /// <returns>True when the caller may proceed to <c>StartMatch</c>.</returns>
        public bool RequestStart(bool preflightBlocking)
        {
            // A non-blocking preflight starts at once; a blocking one starts only on the press
            // after the prompt was shown.
            if (!preflightBlocking || ConfirmPending)
            {
                // Clearing the flag means the next blocked start asks for confirmation again
                // instead of passing straight through.
                ConfirmPending = false;
                return true;
            }

            // The first blocked press only arms the confirmation; the caller shows ConfirmPrompt
            // and does not start.
            ConfirmPending = true;
            return false;
        }

        public void Reset() => ConfirmPending = false;

        /// <summary>
        /// Whether starting the match must go through the <see cref="ConfirmPrompt"/> branch:
        /// only for a start that is not bypassed while the preflight is blocking.
        /// </summary>
        public static bool GatesStart(bool isBypassedStart, bool preflightBlocking) =>
            !isBypassedStart && preflightBlocking;

        /// <summary>
        /// Whether a microphone report blocks the start: it must be blocking, must have been
        /// requested, and the microphone must not have been heard live.
        /// </summary>
        public static bool BlocksStart(bool reportBlocking, bool reportWasRequested, bool heardLive) =>
            reportBlocking && reportWasRequested && !heardLive;
    }

    /// <summary>
    /// Catches captures that go silent one utterance after another — fires only after
    /// <see cref="AlertAfterConsecutive"/> silent captures in a row, and at most once per
    /// <see cref="AlertCooldownSeconds"/>.
    /// </summary>
    public sealed class SilentCaptureMonitor
    {
        public const float SilentLevelThreshold = 0.0072f;
        public const int AlertAfterConsecutive = 3;
        public const double AlertCooldownSeconds = 60d;
        public const string HudMarker = "MIC?";
        public const string LanmeraCue = "Lanmera cannot hear chief. Wind eats the words.";

        private double _lastAlertAt = double.NegativeInfinity;

        public int ConsecutiveSilent { get; private set; }

        /// <summary>Latched once the consecutive run reaches the threshold; cleared by any audible capture.</summary>
        public bool MarkerVisible { get; private set; }

        /// <returns>True when <see cref="LanmeraCue"/> should be spoken for this capture.</returns>
        public bool CaptureCompleted(float maxLevel, double nowSeconds)
        {
            // Any audible capture ends the silent run and hides the marker at once, regardless of
            // cooldown.
            if (maxLevel > SilentLevelThreshold)
            {
                ConsecutiveSilent = 0;
                MarkerVisible = false;
                return false;
            }

            ConsecutiveSilent++;
            // Fewer than three silent captures in a row stay quiet, so one pause between words is
            // not reported.
            if (ConsecutiveSilent < AlertAfterConsecutive)
            {
                return false;
            }

            // The marker shows from the third silent capture onward even when the spoken cue is
            // held back by the cooldown.
            MarkerVisible = true;
            // Starting from negative infinity lets the first alert fire immediately; after that,
            // at most one cue per 60 seconds.
            if (nowSeconds - _lastAlertAt < AlertCooldownSeconds)
            {
                return false;
            }

            _lastAlertAt = nowSeconds;
            return true;
        }
    }
}
