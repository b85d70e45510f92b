/*
 * Server-side view of a running match: reports its epoch, layout, session kind, slot and faction
 * counts and current tick, takes commands and raw chief input batches from authorized
 * participants, manages participant leases, and advances the simulation by fixed steps.
 */
namespace Lanmera.Networking
{
    public interface IAuthoritativeMatchHost
    {
        string MatchEpoch { get; }
        string LayoutId { get; }
        SessionKind Kind { get; }
        int HumanSlotCount { get; }
        int FactionCount { get; }
        long SimulationTick { get; }

        CommandResultEnvelope Submit(AuthorizedParticipant sender, GameCommandEnvelope command);
        bool ReleaseParticipantLease(AuthorizedParticipant participant);
        void ResetParticipantLeases();
        void SubmitChiefInput(AuthorizedParticipant sender, byte[] chiefInputBatchPayload);
        void AdvanceFixedStep(float seconds);
    }
}
