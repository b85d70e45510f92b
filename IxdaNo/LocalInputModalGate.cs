/*
 * Tracks which local modal overlays are open as bits in one static mask. It ranks them in a fixed
 * order so only the highest open one counts as topmost. Set turns a modal's bit on or off,
 * IsBlocked reports whether any modal is open, and IsTopmost checks the modals ranked above the
 * one asked about.
 */
using System;

namespace IxdaNo
{
    /// <summary>
    /// Last-owned-only local presentation gate. A newer opaque UI suppresses older
    /// polling overlays; sim/network input remains deliberately untouched.
    /// </summary>
    public static class LocalInputModalGate
    {
        /// <summary>
        /// One bit per LocalInputModal value, at the position given by the enum's integer value.
        /// </summary>
        private static int _activeMask;

        public static bool IsBlocked => _activeMask != 0;

        public static void Set(LocalInputModal modal, bool active)
        {
            int bit = Bit(modal);
            if (active) _activeMask |= bit;
            else _activeMask &= ~bit;
        }

        public static bool IsActive(LocalInputModal modal) => (_activeMask & Bit(modal)) != 0;

        /// <summary>
        /// Fixed priority from top to bottom: escape menu, telemetry consent, session start,
        /// command console, camp chronicle, multiplayer join. Returns false when the modal itself
        /// is not open.
        /// </summary>
        public static bool IsTopmost(LocalInputModal modal)
        {
            if (!IsActive(modal)) return false;
            switch (modal)
            {
                case LocalInputModal.EscapeMenu:
                    return true;
                case LocalInputModal.TelemetryConsent:
                    return !IsActive(LocalInputModal.EscapeMenu);
                case LocalInputModal.SessionStart:
                    return !IsActive(LocalInputModal.EscapeMenu)
                        && !IsActive(LocalInputModal.TelemetryConsent);
                case LocalInputModal.CampChronicle:
                    return !IsActive(LocalInputModal.EscapeMenu)
                        && !IsActive(LocalInputModal.TelemetryConsent)
                        && !IsActive(LocalInputModal.SessionStart)
                        && !IsActive(LocalInputModal.CommandConsole);
                // For example, with join and console both open, only the console is topmost.
                case LocalInputModal.MultiplayerJoin:
                    return !IsActive(LocalInputModal.EscapeMenu)
                        && !IsActive(LocalInputModal.TelemetryConsent)
                        && !IsActive(LocalInputModal.SessionStart)
                        && !IsActive(LocalInputModal.CampChronicle)
                        && !IsActive(LocalInputModal.CommandConsole);
                case LocalInputModal.CommandConsole:
                    return !IsActive(LocalInputModal.EscapeMenu)
                        && !IsActive(LocalInputModal.TelemetryConsent)
                        && !IsActive(LocalInputModal.SessionStart);
                default:
                    throw new ArgumentOutOfRangeException(nameof(modal), modal, null);
            }
        }

        private static int Bit(LocalInputModal modal)
        {
            // Undefined values throw here, so Set and IsActive only ever touch bits of defined
            // modals.
            if (!Enum.IsDefined(typeof(LocalInputModal), modal))
                throw new ArgumentOutOfRangeException(nameof(modal), modal, null);
            return 1 << (int)modal;
        }
    }
}
