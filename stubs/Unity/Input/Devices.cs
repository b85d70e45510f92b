// Stand-in for the Unity Input System package: the keyboard and mouse (always present; their state comes from the Player's input script via StandInInput).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// The package's alias names, such as AltGr and LeftWindows, and its OEM keys have no
        /// member here.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        static readonly Keyboard _current = new Keyboard();
        public static Keyboard current => _current;

        internal readonly Dictionary<Key, ButtonControl> Keys = new Dictionary<Key, ButtonControl>();
        Keyboard() { foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) Keys[k] = new ButtonControl(); }

        public ButtonControl this[Key key] => Keys.TryGetValue(key, out var c) ? c : throw new ArgumentOutOfRangeException(nameof(key));
        /// <summary>
        /// Only these keys have named properties here; others need the indexer.
        /// </summary>
        public ButtonControl aKey => Keys[Key.A];
        public ButtonControl dKey => Keys[Key.D];
        public ButtonControl sKey => Keys[Key.S];
        public ButtonControl wKey => Keys[Key.W];
        public ButtonControl spaceKey => Keys[Key.Space];
        public ButtonControl escapeKey => Keys[Key.Escape];
        public ButtonControl tabKey => Keys[Key.Tab];
        public ButtonControl leftShiftKey => Keys[Key.LeftShift];
        public ButtonControl rightShiftKey => Keys[Key.RightShift];
        public ButtonControl leftAltKey => Keys[Key.LeftAlt];
        public ButtonControl rightAltKey => Keys[Key.RightAlt];
        public ButtonControl leftCtrlKey => Keys[Key.LeftCtrl];
    }

    public class Mouse
    {
        static readonly Mouse _current = new Mouse();
        public static Mouse current => _current;
        Mouse() { }

        /// <summary>
        /// Unlike the package's Mouse, this one has no position, scroll or middle button.
        /// </summary>
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }
}
