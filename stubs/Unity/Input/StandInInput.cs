// Stand-in for the Unity Input System package: applies the Player's key and mouse commands and advances the device state once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class StandInInput
    {
        static readonly object _lock = new object();
        static readonly Dictionary<Key, bool> _autoRelease = new Dictionary<Key, bool>(); // value: the press has been seen by a frame
        static readonly List<Key> _pressedThisFrame = new List<Key>();
        static float _dx, _dy;

        static readonly Dictionary<string, Key> Aliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["Return"] = Key.Enter, ["Esc"] = Key.Escape, ["Shift"] = Key.LeftShift, ["Alt"] = Key.LeftAlt,
            ["Ctrl"] = Key.LeftCtrl, ["Control"] = Key.LeftCtrl, ["LeftControl"] = Key.LeftCtrl, ["RightControl"] = Key.RightCtrl,
            ["Up"] = Key.UpArrow, ["Down"] = Key.DownArrow, ["Left"] = Key.LeftArrow, ["Right"] = Key.RightArrow,
            ["KeypadEnter"] = Key.NumpadEnter,
        };

        static bool TryKey(string name, out Key key)
        {
            name = (name ?? "").Trim();
            key = Key.None;
            if (name.Length == 1 && char.IsDigit(name[0])) { key = Digit(name[0] - '0'); return true; }
            if (name.StartsWith("Alpha", StringComparison.OrdinalIgnoreCase) && name.Length == 6 && char.IsDigit(name[5])) { key = Digit(name[5] - '0'); return true; }
            if (Aliases.TryGetValue(name, out key)) return true;
            if (name.Length > 0 && char.IsLetter(name[0]) && Enum.TryParse(name, true, out key) && key != Key.None) return true;
            Console.Error.WriteLine($"[player] unknown key \"{name}\"");
            return false;
        }

        static Key Digit(int d) => d == 0 ? Key.Digit0 : Key.Digit1 + (d - 1);

        public static void KeyDown(string keyName)
        {
            if (!TryKey(keyName, out var k)) return;
            lock (_lock) { _autoRelease.Remove(k); Keyboard.current[k].Set(true); }
        }

        public static void KeyUp(string keyName)
        {
            if (!TryKey(keyName, out var k)) return;
            lock (_lock) { _autoRelease.Remove(k); Keyboard.current[k].Set(false); }
        }

        public static void KeyPress(string keyName)
        {
            if (!TryKey(keyName, out var k)) return;
            lock (_lock)
            {
                var c = Keyboard.current[k];
                if (c.Down) c.Set(false);
                c.Set(true);
                _autoRelease[k] = false;
            }
        }

        public static void MouseButton(string button, bool down)
        {
            var b = (button ?? "").Trim().ToLowerInvariant();
            var c = b == "left" ? Mouse.current.leftButton : b == "right" ? Mouse.current.rightButton : null;
            if (c == null) { Console.Error.WriteLine($"[player] unknown mouse button \"{button}\""); return; }
            lock (_lock) c.Set(down);
        }

        public static void MouseMove(float dx, float dy)
        {
            lock (_lock) { _dx += dx; _dy += dy; }
        }

        public static void BeginFrame()
        {
            lock (_lock)
            {
                foreach (var k in _autoRelease.Where(p => p.Value).Select(p => p.Key).ToList())
                {
                    Keyboard.current[k].Set(false);
                    _autoRelease.Remove(k);
                }
                foreach (var k in _autoRelease.Keys.ToList()) _autoRelease[k] = true;

                _pressedThisFrame.Clear();
                foreach (var p in Keyboard.current.Keys)
                {
                    p.Value.Step();
                    if (p.Value.wasPressedThisFrame) _pressedThisFrame.Add(p.Key);
                }
                Mouse.current.leftButton.Step();
                Mouse.current.rightButton.Step();
                Mouse.current.delta.Value = new Vector2(_dx, _dy);
                _dx = _dy = 0f;
            }
        }

        // Legacy key codes (UnityEngine.KeyCode numbering) of the Input System keys that have one.
        static readonly Dictionary<Key, KeyCode> Codes = BuildCodes();
        static Dictionary<Key, KeyCode> BuildCodes()
        {
            var m = new Dictionary<Key, KeyCode>();
            for (var k = Key.A; k <= Key.Z; k++) m[k] = (KeyCode)(97 + (k - Key.A));
            for (int d = 0; d <= 9; d++) m[Digit(d)] = (KeyCode)(48 + d);
            for (int d = 0; d <= 9; d++) m[Key.Numpad0 + d] = (KeyCode)(256 + d);
            for (var k = Key.F1; k <= Key.F12; k++) m[k] = (KeyCode)(282 + (k - Key.F1));
            m[Key.Backspace] = (KeyCode)8; m[Key.Tab] = (KeyCode)9; m[Key.Enter] = KeyCode.Return; m[Key.Escape] = (KeyCode)27;
            m[Key.Space] = (KeyCode)32; m[Key.Delete] = (KeyCode)127; m[Key.NumpadEnter] = KeyCode.KeypadEnter;
            m[Key.UpArrow] = (KeyCode)273; m[Key.DownArrow] = (KeyCode)274; m[Key.RightArrow] = (KeyCode)275; m[Key.LeftArrow] = (KeyCode)276;
            m[Key.Insert] = (KeyCode)277; m[Key.Home] = (KeyCode)278; m[Key.End] = (KeyCode)279; m[Key.PageUp] = (KeyCode)280; m[Key.PageDown] = (KeyCode)281;
            m[Key.RightShift] = (KeyCode)303; m[Key.LeftShift] = (KeyCode)304; m[Key.RightCtrl] = (KeyCode)305; m[Key.LeftCtrl] = (KeyCode)306;
            m[Key.RightAlt] = (KeyCode)307; m[Key.LeftAlt] = (KeyCode)308;
            return m;
        }

        /// <summary>
        /// Only keyboard keys listed in Codes can match, so Input.GetKeyDown here never reports
        /// mouse-button codes or keys left out of that table, while Unity's legacy Input also
        /// reports those, KeyCode.Mouse0 included.
        /// </summary>
        internal static bool WasPressedThisFrame(KeyCode code)
        {
            lock (_lock)
                foreach (var k in _pressedThisFrame)
                    if (Codes.TryGetValue(k, out var c) && c == code) return true;
            return false;
        }

        internal static bool TryGetKeyDownThisFrame(out KeyCode code)
        {
            lock (_lock)
                foreach (var k in _pressedThisFrame)
                    if (Codes.TryGetValue(k, out code)) return true;
            code = KeyCode.None;
            return false;
        }
    }
}
