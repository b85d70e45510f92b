namespace Lanmera.Networking
{
    /// <summary>
    /// Does the authoritative session's simulation state permit reading or
    /// writing the controlled island, and where may the chief stand to read or
    /// write it. Pure classification so lobby, countdown, pause and end-of-
    /// match guards are testable independently of NGO and Unity.
    /// </summary>
    public static class SessionPhasePolicy
    {
        /// <summary>
        /// Lobby and countdown need the chief on the controlled island in his
        /// own lane before the match begins. Active permits only non-combat
        /// interaction. Empty, paused, and missing-roster findings permit no
        /// chief mutation.
        /// </summary>
        public static bool AllowsChiefMovement(SessionPhase phase)
            => phase is SessionPhase.Lobby or SessionPhase.Countdown or SessionPhase.Active or
               SessionPhase.ActiveDegraded;

        /// <summary>
        /// Gameplay simulation (trigger evaluation, bounty contracts, combat,
        /// weapon and ammo changes, snapshot publication) runs only while the
        /// match is Active. Pause, review, empty and superseded states must not
        /// mutate any of those.
        /// </summary>
        public static bool AllowsGameplay(SessionPhase phase)
            => phase is SessionPhase.Active or SessionPhase.ActiveDegraded;

        /// <summary>
        /// A downed chief is neither a combat actor nor a combat target (§3.4,
        /// §3.11). Clearing <see cref="PlayerState.IsDown"/> is the only path
        /// back outside assault.
        /// </summary>
        public static bool AllowsChiefCombat(SessionPhase phase, bool chiefDown)
            => AllowsGameplay(phase) && !chiefDown;

        /// <summary>
        /// True when authoritative HUD/cursor/world state should be shown as
        /// playable, which is exactly when <see cref="AllowsGameplay"/> holds; a
        /// late snapshot for any other phase must not be displayed as playable
        /// just because it carries a snapshot message.
        /// </summary>
        public static bool IsPlayable(SessionPhase phase)
            => AllowsGameplay(phase);
    }

    /// <summary>
    /// Authority-side latch that records that the session has started gameplay
    /// and keeps that record until the phase returns to
    /// <see cref="SessionPhase.Empty"/> or the latch is reset.
    /// </summary>
    public sealed class SimulationReadinessLatch
    {
        private bool _sessionStarted;

        public SessionPhase Phase { get; private set; } = SessionPhase.Empty;

        /// <summary>True while the session has started since the last empty
        /// reset and the current phase permits gameplay.</summary>
        public bool IsReady => _sessionStarted && SessionPhasePolicy.AllowsGameplay(Phase);

        /// <returns>True on exactly the transition that opens the gate — the
        /// crossing from a pre-gameplay phase into one that permits simulation.</returns>
        public bool SetPhase(SessionPhase phase)
        {
            // The gate opens on any move from a non-gameplay phase into a gameplay phase. Example:
            // Active, then Paused, then Active returns true on both entries into Active. Only
            // Empty or Reset clears the started flag.
            var wasReady = IsReady;
            Phase = phase;
            if (SessionPhasePolicy.AllowsGameplay(phase))
            {
                _sessionStarted = true;
            }
            else if (phase == SessionPhase.Empty)
            {
                _sessionStarted = false;
            }

            return !wasReady && IsReady;
        }

        public void Reset()
        {
            // Same effect as SetPhase(Empty), but never reports a transition.
            Phase = SessionPhase.Empty;
            _sessionStarted = false;
        }
    }
}
