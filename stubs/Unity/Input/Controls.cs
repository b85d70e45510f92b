// Stand-in for the Unity Input System package: button and 2D-vector controls whose state StandInInput sets at each frame start.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool _down, _pressedSince, _releasedSince;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal bool Down => _down;
        internal void Set(bool down)
        {
            if (down == _down) return;
            _down = down;
            if (down) _pressedSince = true; else _releasedSince = true;
        }
        internal void Step()
        {
            isPressed = _down; wasPressedThisFrame = _pressedSince; wasReleasedThisFrame = _releasedSince;
            _pressedSince = _releasedSince = false;
        }
    }

    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
