/*
 * Abstracts a speech provider that voices text for a speaker key using a profile and delivery,
 * with optional previous text, a playback-started callback and cancellation; it also reports
 * availability and model detail, and supports warmup, stop and shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VoiceEngine.Speech
{
    public interface ICharacterSpeechBackend
    {
        string ProviderName { get; }
        string ModelDetail(CharacterSpeechProfile profile, string? text = null);
        bool IsAvailable { get; }
        void Warmup();
        Task SpeakAsync(
            string speakerKey,
            CharacterSpeechProfile profile,
            string text,
            Delivery delivery,
            string? previousText,
            Action? playbackStarted,
            CancellationToken cancellation);
        void Stop();
        void Shutdown();
    }
}
