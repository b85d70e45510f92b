/*
 * Reports whether a voice turn is in flight at this moment.
 */
namespace VoiceEngine.Commands
{
    public interface IVoiceTurnStatus
    {
        bool TurnInFlight { get; }
    }
}
