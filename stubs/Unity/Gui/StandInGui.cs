// Stand-in for the Unity engine: drives the one OnGUI pass a frame, records what it draws (LastScreen) and answers the Player's queued clicks and text.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class StandInGui
    {
        const int KeepFrames = 30;
        sealed class Pending { public string Label; public string Text; public bool IsText; public int Age; public bool SeenDisabled; }

        static readonly object _lock = new object();
        static readonly List<Pending> _queue = new List<Pending>();
        static List<string> _drawing;
        static IReadOnlyList<string> _last = Array.Empty<string>();
        static string _lastLabel;

        public static IReadOnlyList<string> LastScreen { get { lock (_lock) return _last; } }

        public static void QueueClick(string label)
        {
            lock (_lock) _queue.Add(new Pending { Label = label ?? "" });
        }

        public static void QueueText(string label, string text)
        {
            lock (_lock) _queue.Add(new Pending { Label = label ?? "", Text = text ?? "", IsText = true });
        }

        public static void BeginOnGui()
        {
            lock (_lock) { _drawing = new List<string>(); _lastLabel = null; }
            GUI.ResetState();
            // Unity runs OnGUI several times a frame, with a Layout event before each Repaint and
            // a pass per input event; here each frame has one pass with a single event, and this
            // call never sets a Layout event.
            Event.current = StandInInput.TryGetKeyDownThisFrame(out var code)
                ? new Event(EventType.KeyDown, code) : new Event(EventType.Repaint, KeyCode.None);
        }

        public static void EndOnGui()
        {
            Event.current = null;
            lock (_lock)
            {
                if (_drawing != null) _last = _drawing.AsReadOnly();
                _drawing = null;
                for (int i = _queue.Count - 1; i >= 0; i--)
                {
                    var p = _queue[i];
                    if (++p.Age < KeepFrames) continue;
                    _queue.RemoveAt(i);
                    Console.Error.WriteLine($"[player] no {(p.IsText ? "field" : "control")} \"{p.Label}\" on screen{(p.SeenDisabled ? " (it was drawn disabled)" : "")}");
                }
            }
        }

        internal static string Line(string text) => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " / ").Trim();

        static bool Same(string a, string b) => string.Equals(Line(a), Line(b), StringComparison.OrdinalIgnoreCase);

        internal static void Draw(string line)
        {
            lock (_lock) _drawing?.Add(line);
        }

        internal static void DrawLabel(string text)
        {
            Draw("[label] " + Line(text));
            lock (_lock) _lastLabel = text;
        }

        internal static bool TakeClick(string label)
        {
            lock (_lock)
            {
                int i = _queue.FindIndex(p => !p.IsText && Same(p.Label, label));
                if (i < 0) return false;
                if (!GUI.enabled) { _queue[i].SeenDisabled = true; return false; }
                _queue.RemoveAt(i);
                return true;
            }
        }

        internal static string FieldLabel { get { lock (_lock) return _lastLabel; } }

        internal static bool TakeText(string fieldLabel, string current, out string text)
        {
            text = null;
            lock (_lock)
            {
                int i = _queue.FindIndex(p => p.IsText && ((fieldLabel != null && Same(p.Label, fieldLabel)) || Same(p.Label, current)));
                if (i < 0) return false;
                if (!GUI.enabled) { _queue[i].SeenDisabled = true; return false; }
                text = _queue[i].Text;
                _queue.RemoveAt(i);
                return true;
            }
        }
    }
}
