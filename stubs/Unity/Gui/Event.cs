// Stand-in for the Unity engine: IMGUI events (one per OnGUI pass: KeyDown when a key went down this frame, else Repaint) and legacy key codes.
namespace UnityEngine
{
    public enum EventType { KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode
    {
        None = 0, Return = 13,
        Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, P = 112, R = 114,
        KeypadEnter = 271,
    }

    public sealed class Event
    {
        internal Event(EventType type, KeyCode keyCode) { this.type = type; this.keyCode = keyCode; }
        public static Event current { get; internal set; }
        public EventType type { get; private set; }
        public KeyCode keyCode { get; private set; }
        public void Use() => type = EventType.Used;
    }
}
