/*
 * Forwards a swing pitch to a settable Handler and returns false when none is set or it returns
 * false.
 */
using System;

namespace Lanmera.Networking
{
    public static class ChiefSwingRouter
    {
        public static Func<float, bool> Handler { get; set; }
        public static bool TrySendSwing(float pitchDegrees) => Handler?.Invoke(pitchDegrees) == true;
    }
}
