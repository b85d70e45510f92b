using UnityEngine;
using VoiceEngine.DevLoop;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// The program's one place to voice a character line. The line goes to the log and the
    /// transcript, and to the speech output the program speaks through when one is set.
    /// </summary>
    public static class CharacterSpeech
    {
        /// <summary>Set by the program's voice composition.</summary>
        public static ICharacterSpeechOutput Output { get; set; }

        public static TranscriptConsole Transcript { get; set; } = new TranscriptConsole(200);

        public static void SpeakAs(string speakerId, string line, string turnId, Delivery delivery = default)
        {
            Debug.Log(DevLoopTags.Message(DevLoopTags.CharacterCue(speakerId), line));
            Transcript?.Add(speakerId, line);
            Output?.SpeakAs(speakerId, line, turnId, delivery);
        }
    }
}
