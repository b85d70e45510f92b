using System;
using IxdaNo;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// The AI-model picker's pure presentation logic and IMGUI drawing (AC1-AC5).
    /// Only this root sees the Unity Engine; <c>AiSelectionState</c> stays pure. Which
    /// models a panel offers comes from the shared <c>AiModelRoster</c>, which maps
    /// directly onto the pipeline seams — so the UI and the orchestrator can't drift.
    /// </summary>
    public static class AiModelPickerUi
    {
        /// <summary>The picker's gold accent (overridden rows).</summary>
        public static readonly Color OverrideAccent = new Color(0.99f, 0.72f, 0.22f);

        /// <summary>
        /// Header text: the disclosure caret, the testing label, and the override
        /// count (AC2). Pure — unit-tested as a string.
        /// </summary>
        public static string HeaderText(AiSelectionState selection, bool expanded)
        {
            var count = selection.OverrideCount;
            // Exactly one override reads singular, more than one plural, and zero adds nothing:
            // count 3 gives " — 3 overrides".
            var suffix = count == 1 ? " — 1 override" : count > 1 ? $" — {count} overrides" : "";
            return (expanded ? "▾" : "▸") + " AI models (testing)" + suffix;
        }

        /// <summary>
        /// Draw the card: a compact disclosure header, and — when expanded — one row
        /// of mutually exclusive options per subsystem card. Returns <c>true</c> when
        /// the selection changed this frame (react exactly once — the caller stamps
        /// its new revision). Per-card semantics live in <see cref="AiSubsystems"/>.
        /// </summary>
        public static bool Draw(AiSelectionState selection, ref bool expanded, Func<string, bool> keyAvailable)
        {
            if (GUILayout.Button(HeaderText(selection, expanded), GUILayout.Height(26f)))
                expanded = !expanded;
            // A collapsed card draws nothing more and reports no change, so a pending change waits
            // until the card is next drawn expanded.
            if (!expanded)
                return false;

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(
                selection.IsLocked
                    ? "Session AI stack (locked; the party leader chose it)."
                    : "Party-leader playtest tool: the whole session runs the models chosen here.",
                MutedStyle());
            // The enabled flag is captured once so each option can be disabled on its own and the
            // incoming state is put back after every row.
            var base_enabled = GUI.enabled;
            foreach (var subsystem in AiSubsystems.All)
            {
                GUILayout.Space(4f);
                GUILayout.Label(subsystem.ToUpperInvariant(), LabelStyle(selection.IsOverridden(subsystem)));
                // The tts card offers no choice, so it skips the option row and never calls
                // TrySelect.
                if (subsystem == "tts")
                {
                    // Persona-driven, mixed providers — the spoken voice IS the persona.
                    GUILayout.Label("ElevenLabs v3 personas (default)", MutedStyle());
                    continue;
                }

                GUILayout.BeginHorizontal();
                foreach (var option in AiModelRoster.Options(subsystem))
                {
                    var selected = string.Equals(
                        selection.IdFor(subsystem), option.Id, StringComparison.Ordinal);
                    // A remote option needs its key; the local one never does — unavailable
                    // options stay visible. A non-host can't switch models at all (AC4).
                    var available = option.IsDefault || keyAvailable is null
                        || keyAvailable(option.RequiredKeyName);
                    var caption = option.Label
                        + (option.IsDefault ? " (default)" : "")
                        + (!available ? "\nnot in this build" : selected && !option.IsDefault ? " *" : "");
                    // Locked selections render every option disabled while still showing which one
                    // is chosen.
                    GUI.enabled = base_enabled && available && !selection.IsLocked;
                    // Only a click on an unselected option selects it, so clicking the current
                    // choice never deselects it or raises a change.
                    if (GUILayout.Toggle(selected, caption, OptionStyle(selected, option.IsDefault),
                            GUILayout.Height(40f)) && !selected)
                        selection.TrySelect(subsystem, option.Id, keyAvailable);
                }

                GUI.enabled = base_enabled;
                GUILayout.EndHorizontal();
            }

            GUILayout.EndVertical();
            // The changed flag is taken at the end of the draw so one change reports true once,
            // however many rows were touched.
            return selection.TakeChanged();
        }

        // Only non-default ids are accented — the in-process default highlights when
        // selected too, so "gold = a non-default test override" actually holds.
        private static GUIStyle OptionStyle(bool selected, bool isDefault)
        {
            // A fresh style is built per option per frame so the gold accent on one button can't
            // leak into the shared skin.
            var style = new GUIStyle(GUI.skin.button) { fontSize = 11, wordWrap = true };
            if (selected && !isDefault)
            {
                style.fontStyle = FontStyle.Bold;
                style.normal.textColor = OverrideAccent;
                style.hover.textColor = OverrideAccent;
                style.active.textColor = OverrideAccent;
                style.focused.textColor = OverrideAccent;
                style.onNormal.textColor = OverrideAccent;
                style.onHover.textColor = OverrideAccent;
                style.onActive.textColor = OverrideAccent;
                style.onFocused.textColor = OverrideAccent;
            }

            return style;
        }

        private static GUIStyle LabelStyle(bool overridden) => new GUIStyle(GUI.skin.label)
        {
            fontStyle = FontStyle.Bold,
            fontSize = 11,
            normal = { textColor = overridden ? OverrideAccent : new Color(0.9f, 0.87f, 0.78f) },
        };

        private static GUIStyle MutedStyle() => new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            wordWrap = true,
            normal = { textColor = new Color(0.72f, 0.69f, 0.62f) },
        };
    }
}
