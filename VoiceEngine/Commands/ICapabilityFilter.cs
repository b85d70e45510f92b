/*
 * Exposes the collection of verbs currently available for handling commands.
 */
using System.Collections.Generic;

namespace VoiceEngine.Commands
{
    public interface ICapabilityFilter
    {
        IReadOnlyCollection<string> AvailableVerbs();
    }
}
