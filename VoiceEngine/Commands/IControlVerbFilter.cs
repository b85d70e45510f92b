/*
 * Supplies the collection of control verbs that are always on.
 */
using System.Collections.Generic;

namespace VoiceEngine.Commands
{
    public interface IControlVerbFilter
    {
        IReadOnlyCollection<string> AlwaysOnControlVerbs();
    }
}
