/*
 * Wraps each simulation tick around chief movement: BeginStep and EndStep enclose the whole tick,
 * and each faction's move sits between BeginFactionStep, which returns its motor collision, and
 * EndFactionStep.
 */
namespace Lanmera.Networking
{
    public interface IAuthoritativeChiefStepEnvironment
    {
        void BeginStep(AuthoritativeIslandMatch match, long simulationTick);
        IChiefMotorCollision BeginFactionStep(AuthoritativeIslandMatch match, int factionId, long simulationTick);
        void EndFactionStep(AuthoritativeIslandMatch match, int factionId, long simulationTick);
        void EndStep(AuthoritativeIslandMatch match, long simulationTick);
    }
}
