using System;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Optional neutral seam between the networking manager and the scene's
    /// Chief input handling. The scene-owned gameplay input layer assigns the
    /// current input handler.
    /// </summary>
    public static class ChiefPredictionInputRouter
    {
        /// <summary>
        /// Null until the scene's input layer assigns it.
        /// </summary>
        public static Func<Transform, Vector2, bool, bool, float, bool> Handler
        {
            get; set;
        }

        public static bool TryMove(
            Transform chief, Vector2 axes, bool sprint, bool jump, float headPitch = 0f)
        {
            // Returns false when no handler is assigned, so callers can tell that the move was not
            // handled.
            return Handler?.Invoke(chief, axes, sprint, jump, headPitch) ?? false;
        }
    }
}
