/*
 * Defers actions until the simulation is ready, then runs them. In a multiplayer process readiness
 * comes from a latch whose phase SetPhase updates; otherwise it follows
 * SessionStartGate.IsLocalSessionActive, which is checked again when NotifyLocalSessionStarted is
 * called.
 */
using System;
using IxdaNo;
using Unity.Netcode;

namespace Lanmera.Networking
{
    public static class MultiplayerRuntimeGate
    {
        private static event Action Ready;

        private static readonly SimulationReadinessLatch Readiness =
            new SimulationReadinessLatch();

        public static SessionPhase Phase => Readiness.Phase;

        public static bool IsSimulationReady =>
            MultiplayerBootstrap.IsMultiplayerProcess
                ? Readiness.IsReady
                : SessionStartGate.IsLocalSessionActive;

        public static void RunWhenSimulationReady(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (IsSimulationReady)
            {
                action();
                return;
            }

            // Queued actions run in subscription order on the next flush that finds the simulation
            // ready.
            Ready += action;
        }

        public static void NotifyLocalSessionStarted()
        {
            FlushIfReady();
        }

        internal static void SetPhase(SessionPhase phase)
        {
            Readiness.SetPhase(phase);
            FlushIfReady();
        }

        private static void FlushIfReady()
        {
            if (!IsSimulationReady) return;
            // Clearing the event before invoking ensures each queued action runs at most once,
            // even if a later flush occurs.
            var action = Ready;
            Ready = null;
            action?.Invoke();
        }
    }
}
