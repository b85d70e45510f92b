// Stand-in for the Unity engine: the legacy Input class, reading the same key state as the Input System stand-in.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandInInput.WasPressedThisFrame(key);
    }
}
