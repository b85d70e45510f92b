// Stand-in for the Unity engine: immediate-mode GUI drawing (records each drawn item as a line of StandInGui's screen; GUI state just holds its values).
namespace UnityEngine
{
    public class GUIContent
    {
        internal GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s != null ? s.textColor : default };

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static readonly GUISkin _skin = new GUISkin();
        public static GUISkin skin => _skin;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void ResetState() { color = Color.white; enabled = true; matrix = Matrix4x4.identity; }

        /// <summary>
        /// A box without text records nothing, while Unity still draws its background.
        /// </summary>
        public static void Box(Rect position, string text)
        {
            if (!string.IsNullOrEmpty(text)) StandInGui.Draw("[box] " + StandInGui.Line(text));
        }
        public static void Box(Rect position, GUIContent content) => Box(position, content?.text);

        public static void Label(Rect position, string text) => StandInGui.DrawLabel(text);

        /// <summary>
        /// Records nothing, so a texture never appears on the recorded screen.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// The window function runs at once inside this call and the rect comes back unchanged,
        /// whereas Unity returns a rect moved by dragging.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            StandInGui.Draw("[window] " + StandInGui.Line(text));
            func?.Invoke(id);
            return clientRect;
        }
    }
}
