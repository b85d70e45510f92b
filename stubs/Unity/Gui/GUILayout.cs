// Stand-in for the Unity engine: automatic-layout IMGUI controls (no layout is computed; controls record their screen line and react to the Player's queued clicks and text).
using System.Linq;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
        internal string Kind { get; }
        internal object Value { get; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Returns the requested size at the origin, not a laid-out position.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);

        /// <summary>
        /// Areas, groups, scroll views and spaces do nothing here: no layout is computed and
        /// unbalanced Begin and End calls go unreported, unlike Unity.
        /// </summary>
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => StandInGui.DrawLabel(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => StandInGui.DrawLabel(text);

        static string Tag(string kind) => GUI.enabled ? kind : kind + " disabled";

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGui.Draw("[" + Tag("button") + "] " + StandInGui.Line(text));
            return StandInGui.TakeClick(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, null, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGui.Draw("[" + Tag(value ? "toggle on" : "toggle off") + "] " + StandInGui.Line(text));
            return StandInGui.TakeClick(text) ? !value : value;
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => SelectionGrid(selected, texts, xCount, null, options);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            texts ??= new string[0];
            StandInGui.Draw("[" + Tag("grid") + "] " + string.Join(" | ", texts.Select((t, i) => (i == selected ? "*" : "") + StandInGui.Line(t))));
            for (int i = 0; i < texts.Length; i++)
                if (StandInGui.TakeClick(texts[i])) return i;
            return selected;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            text ??= "";
            // The field takes queued text addressed to the label drawn just before it or to its
            // current text, and the typed text replaces the whole content rather than being
            // inserted.
            var label = StandInGui.FieldLabel;
            if (StandInGui.TakeText(label, text, out var typed))
                text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            var tag = label == null ? "field" : "field " + StandInGui.Line(label);
            StandInGui.Draw("[" + Tag(tag) + "] " + StandInGui.Line(text));
            return text;
        }
    }
}
