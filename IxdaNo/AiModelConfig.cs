using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdaNo
{
    /// <summary>
    /// The one AI-configuration announcement of a session: the start screen prints this after
    /// resolving fallbacks, and every remote member copies it, so a member's CONFIG card is expected
    /// to match the leader's screen exactly.
    /// <example><code>
    /// AiConfigLog.Line(stack)  // "[ai-config] stt=… parser=… dialogue=… tts=…"
    /// </code></example>
    /// </summary>
    public static class AiConfigLog
    {
        /// <summary>The full single-line summary carried by the start card and remote config event.</summary>
        /// <param name="stack">The resolved model stack.</param>
        /// <returns>The bracketed summary line.</returns>
        public static string Line(AiModelStack stack) => $"[ai-config] {Summary(stack)}";

        /// <summary>All subsystem roles plus effective IDs and explicit override markers.</summary>
        /// <param name="stack">The resolved model stack to summarize.</param>
        /// <returns>A stable diagnostic line containing every model role.</returns>
        public static string Summary(AiModelStack stack)
        {
            // Fields follow AiSubsystems.All order, so the line is stable across machines and a
            // member's copy can be compared to the leader's text exactly.
            var fields = new List<string>(AiSubsystems.All.Length);
            foreach (var subsystem in AiSubsystems.All)
            {
                // A trailing "*" marks a role whose ID differs from the leader default; unmarked
                // roles are on the default.
                fields.Add($"{subsystem}={stack.IdFor(subsystem)}{(stack.IsOverridden(subsystem) ? "*" : "")}");
            }
            return string.Join(" ", fields);
        }

        /// <summary>The compact DEBUG chip: only overridden and/or key-fallback roles, else nothing.</summary>
        /// <param name="stack">The applied model stack to summarize.</param>
        /// <param name="fallbackSubsystems">Roles whose overrides fell back, or null/empty when none did.</param>
        /// <returns>A non-empty chip, or null when every role is the leader's model.</returns>
        public static string HudMarker(AiModelStack stack, IReadOnlyList<string> fallbackSubsystems)
        {
            // A null stack yields no chip rather than throwing, unlike Summary, which dereferences
            // it.
            if (stack == null) return null;
            var fields = new List<string>(AiSubsystems.All.Length);
            foreach (var subsystem in AiSubsystems.All)
            {
                // A fallen-back role is listed even though it is no longer overridden, because the
                // pilot asked for something else and got the default.
                var fellBack = fallbackSubsystems != null && fallbackSubsystems.Contains(subsystem);
                if (!stack.IsOverridden(subsystem) && !fellBack) continue;
                // IDs read "stt/base" — the role prefix is redundant with the chip's own label.
                var id = stack.IdFor(subsystem);
                // With no '/' IndexOf returns -1, so the substring starts at 0 and the whole ID is
                // kept; "stt/base" becomes "base".
                var shortId = id.Substring(id.IndexOf('/') + 1);
                // "!" wins over "*": a role that fell back shows "!" only.
                fields.Add($"{subsystem}={shortId}{(fellBack ? "!" : "*")}");
            }
            return fields.Count == 0 ? null : "AI " + string.Join(" ", fields);
        }
    }

    /// <summary>
    /// The pilot's picks for one campaign session, frozen the moment they enter it (start screen,
    /// operator chair, or a remote-mesh config event).
    /// <example><code>
    /// var config = new AiSessionConfig { Dialogue = "hosted/groq" }; // empty slots mean leader default
    /// var stack = config.ToStack();
    /// </code></example>
    /// </summary>
    public sealed class AiSessionConfig
    {
        /// <summary>STT id, or null for the leader's default.</summary>
        public string Stt;

        /// <summary>Parser id, or null for the leader's default.</summary>
        public string Parser;

        /// <summary>Dialogue id, or null for the leader's default.</summary>
        public string Dialogue;

        /// <summary>TTS id, or null for the leader's default.</summary>
        public string Tts;

        /// <summary>A selection with no overrides — the pre-picker default.</summary>
        /// <returns>A new all-default selection.</returns>
        public static AiSessionConfig Defaults() => new AiSessionConfig();

        /// <summary>The resolved stack; empty slots read as the leader's defaults.</summary>
        /// <returns>The resolved stack for this session selection.</returns>
        public AiModelStack ToStack() => new AiModelStack(Stt, Parser, Dialogue, Tts);

        /// <summary>Whether `other` resolves to the same stack (EQUAL buttons are no-ops).</summary>
        /// <param name="other">The candidate selection to compare.</param>
        /// <returns>Whether both selections resolve to the same model IDs.</returns>
        public bool SameIds(AiSessionConfig other) => other != null && ToStack().SameIds(other.ToStack());
    }

    /// <summary>
    /// The session's resolved selection after model fallback.
    /// </summary>
    public sealed class AiAppliedConfig
    {
        /// <summary>Builds an applied config, defaulting to no fallbacks.</summary>
        /// <param name="stack">The effective model stack after fallback resolution.</param>
        /// <param name="fallbackSubsystems">Subsystems whose overrides fell back, or null/empty.</param>
        public AiAppliedConfig(AiModelStack stack, IReadOnlyList<string> fallbackSubsystems)
        {
            // Keeping the stack as given means a null stack stays null; only the fallback list is
            // normalized.
            Stack = stack;
            // Normalizing to an empty array lets SelectedBy and readers use Count without null
            // checks.
            FallbackSubsystems = fallbackSubsystems ?? Array.Empty<string>();
        }

        /// <summary>The effective AI stack.</summary>
        public AiModelStack Stack { get; }

        /// <summary>Subsystems where an explicit model was unavailable and the leader default won.</summary>
        public IReadOnlyList<string> FallbackSubsystems { get; }

        /// <summary>Provenance label: "fallback_default" when any role fell back, else "leader".</summary>
        public string SelectedBy => FallbackSubsystems.Count > 0 ? "fallback_default" : "leader";
    }

    /// <summary>Pure resolver from a selected session config to its applied per-subsystem model stack.</summary>
    public static class AiConfigResolver
    {
        /// <summary>Resolves each role independently, preserving an available override.</summary>
        /// <param name="config">The operator-selected config to resolve.</param>
        /// <param name="keyAvailable">Required-API-key availability callback.</param>
        /// <returns>The applied stack, any fallback subsystems, and selection provenance.</returns>
        public static AiAppliedConfig Resolve(AiSessionConfig config, Func<string, bool> keyAvailable)
        {
            // A null config resolves like an all-default selection.
            var requested = (config ?? AiSessionConfig.Defaults()).ToStack();
            var ids = new string[AiSubsystems.All.Length];
            var fallbacks = new List<string>();
            for (var i = 0; i < AiSubsystems.All.Length; i++)
            {
                var subsystem = AiSubsystems.All[i];
                var id = requested.IdFor(subsystem);
                // The roster entry is looked up for every role, including non-overridden ones, so
                // Find must accept the default ID too.
                var option = AiModelRoster.Find(subsystem, id);
                // Only explicit overrides can fall back; a default role is never checked against
                // keys, and a null probe accepts every override.
                if (requested.IsOverridden(subsystem) && keyAvailable != null
                    && !keyAvailable(option.RequiredKeyName))
                {
                    id = AiModelRoster.DefaultId(subsystem);
                    fallbacks.Add(subsystem);
                }
                ids[i] = id;
            }
            // The indexes assume AiSubsystems.All lists stt, parser, dialogue, tts in the
            // constructor's parameter order.
            return new AiAppliedConfig(new AiModelStack(ids[0], ids[1], ids[2], ids[3]), fallbacks);
        }
    }

    /// <summary>Mutable start-card controller state kept independent from the engine for deterministic tests.</summary>
    public sealed class AiSelectionState
    {
        private bool _changed;
        private readonly Dictionary<string, string> _ids =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Builds a state with every role on its default.</summary>
        public AiSelectionState()
        {
            // Every role is seeded here, so IdFor and IsOverridden never miss a dictionary key for
            // a known subsystem.
            foreach (var subsystem in AiSubsystems.All) _ids[subsystem] = AiModelRoster.DefaultId(subsystem);
        }

        /// <summary>True once the session has begun and chair selection is frozen.</summary>
        public bool IsLocked { get; private set; }

        /// <summary>Returns the stable selected model ID for one role.</summary>
        public string IdFor(string subsystem) => _ids[subsystem];

        /// <summary>Whether a role differs from its leader default.</summary>
        public bool IsOverridden(string subsystem) =>
            !string.Equals(_ids[subsystem], AiModelRoster.DefaultId(subsystem), StringComparison.Ordinal);

        /// <summary>Number of overridden roles in stable subsystem order.</summary>
        public int OverrideCount
        {
            get
            {
                var count = 0;
                foreach (var s in AiSubsystems.All) if (IsOverridden(s)) count++;
                return count;
            }
        }

        /// <summary>Selects one known roster ID when unlocked and its credential is available.</summary>
        public bool TrySelect(string subsystem, string id, Func<string, bool> keyAvailable)
        {
            // Unknown IDs are refused before Find, so Find is only reached with a roster entry.
            if (IsLocked || !AiModelRoster.IsKnown(subsystem, id)) return false;
            var option = AiModelRoster.Find(subsystem, id);
            // Default options skip the key check, so a pilot can always return to the leader's
            // model.
            if (!option.IsDefault && keyAvailable != null && !keyAvailable(option.RequiredKeyName)) return false;
            // Reselecting the current ID reports success without raising the change edge, so no
            // needless persistence happens.
            if (string.Equals(_ids[subsystem], id, StringComparison.Ordinal)) return true;
            _ids[subsystem] = id;
            _changed = true;
            return true;
        }

        /// <summary>Replaces every visible row from a session config and freezes it.</summary>
        public void ShowSession(AiSessionConfig config)
        {
            // Showing a session overwrites local picks and clears the change edge, so a displayed
            // remote config is never persisted as a local choice.
            var stack = (config ?? AiSessionConfig.Defaults()).ToStack();
            foreach (var s in AiSubsystems.All) _ids[s] = stack.IdFor(s);
            IsLocked = true;
            _changed = false;
        }

        /// <summary>Freezes the card against further selection.</summary>
        public void Lock() => IsLocked = true;

        /// <summary>Re-enables chair selection for the start card.</summary>
        public void Unlock() => IsLocked = false;

        /// <summary>Consumes the persistence edge after a successful valid selection.</summary>
        public bool TakeChanged()
        {
            // Read-and-clear: only the first call after a change returns true.
            var changed = _changed;
            _changed = false;
            return changed;
        }

        /// <summary>Converts the isolated card state into the value shared with the match.</summary>
        public AiSessionConfig ToConfig() => new AiSessionConfig
        {
            Stt = _ids["stt"],
            Parser = _ids["parser"],
            Dialogue = _ids["dialogue"],
            Tts = _ids["tts"],
        };
    }

    /// <summary>
    /// Shared hand-off between the menu chair and in-game ribbon. The game node can be created
    /// before or after the menu publishes its pick, so the selected stack is a latch instead of
    /// a menu signal or target-node callback.
    /// <example><code>
    /// AiModelConfigState.ResetForTests(); // isolated test reset for either hand-off order
    /// </code></example>
    /// </summary>
    public static class AiModelConfigState
    {
        private static AiSessionConfig _session;
        private static bool _pending;

        /// <summary>True once a session AI config has been published to the next match.</summary>
        public static bool HasSessionConfig => _session != null;

        /// <summary>The selected-and-applied stack, or null while the unselected default still applies.</summary>
        public static AiModelStack AppliedStack => Applied?.Stack;

        /// <summary>The fallback-resolved config plus provenance, or null until the next session starts.</summary>
        public static AiAppliedConfig Applied { get; private set; }

        /// <summary>
        /// Publishes a chair-pick image as the session's AI config, flagging the next match to
        /// start on it. Identical ids republish nothing — a replayed image has already applied.
        /// </summary>
        public static void PublishSessionConfig(AiSessionConfig config)
        {
            // Republishing the same IDs must not re-arm the pending flag, or a replayed image
            // would restart the next match's config.
            if (config == null || (_session != null && _session.SameIds(config))) return;
            _session = config;
            _pending = true;
        }

        /// <summary>
        /// The pending pick for the next match, consumed exactly once. Every later read still
        /// sees the session selection.
        /// </summary>
        public static bool TryTakePending(out AiSessionConfig config)
        {
            // The session is always handed out, even when nothing is pending, so callers can still
            // read the current pick.
            config = _session;
            if (!_pending) return false;
            _pending = false;
            return true;
        }

        /// <summary>Stores the provenance that the next match actually used.</summary>
        public static void MarkApplied(AiAppliedConfig applied) => Applied = applied;

        /// <summary>Test helper for isolated hand-off cases.</summary>
        public static void ClearSession() { _session = null; _pending = false; }

        /// <summary>Resets both the operator pick and the public applied-stack read for isolated tests.</summary>
        public static void ResetForTests() { ClearSession(); Applied = null; }
    }

    /// <summary>
    /// Availability probe for configured credentials, resolved through the environment key lookup.
    /// </summary>
    public static class AiKeyAvailability
    {
        /// <summary>Environment key probe; consults VoiceEngine.EnvApiKey.</summary>
        public static Func<string, bool> Probe { get; set; } = name =>
            !string.IsNullOrEmpty(VoiceEngine.EnvApiKey.Resolve(name));
    }
}
