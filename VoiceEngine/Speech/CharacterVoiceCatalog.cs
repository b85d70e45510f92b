using System;
using System.Collections.Generic;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// The cast's speech profiles by speaker key. Keys match case-insensitively; a speaker with
    /// no entry is voiced with the default speaker's profile.
    /// </summary>
    public sealed class CharacterVoiceCatalog : ISpeakerProfileResolver
    {
        private readonly Dictionary<string, CharacterSpeechProfile> _profiles;
        private readonly CharacterSpeechProfile _default;

        public CharacterVoiceCatalog(Dictionary<string, CharacterSpeechProfile> profiles, string defaultSpeaker)
        {
            // Copied with its own comparer, so the lookup ignores case whatever the caller's
            // dictionary does. The default speaker must be a key: a missing one throws here.
            _profiles = new Dictionary<string, CharacterSpeechProfile>(profiles, StringComparer.OrdinalIgnoreCase);
            _default = _profiles[defaultSpeaker];
        }

        public CharacterSpeechProfile Resolve(string speakerKey)
        {
            // A blank or unknown speaker gets the default speaker's profile.
            if (!string.IsNullOrWhiteSpace(speakerKey) && _profiles.TryGetValue(speakerKey.Trim(), out var profile))
                return profile;
            return _default;
        }
    }
}
