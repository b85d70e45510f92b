/*
 * Holds one process-wide SessionStartState built from a plan. Install replaces it, and every
 * property reads whichever instance is current, so a State reference taken before an Install keeps
 * the old instance. Before any Install, the state comes from a single-player plan with no bypass,
 * and ResetForTests restores that same plan.
 */
namespace IxdaNo
{
    public static class SessionStartGate
    {
        static SessionStartState _state = new SessionStartState(new SessionStartPlan(SessionStartMode.SinglePlayer, SessionStartBypass.None));
        public static SessionStartState State
        {
            get { return _state; }
        }

        public static SessionStartMode Mode
        {
            get { return _state.Mode; }
        }

        public static bool IsMenuOpen
        {
            get { return _state.IsMenuOpen; }
        }

        public static bool IsLocalSessionActive
        {
            get { return _state.IsLocalSessionActive; }
        }

        public static SessionStartState Install(SessionStartPlan plan)
        {
            _state = new SessionStartState(plan);
            return _state;
        }

        public static void ResetForTests()
        {
            Install(new SessionStartPlan(SessionStartMode.SinglePlayer, SessionStartBypass.None));
        }
    }
}
