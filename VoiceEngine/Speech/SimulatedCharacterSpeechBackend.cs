using System.Threading;
using System.Threading.Tasks;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Deterministic speech backend for AI-disabled play: applies the same
    /// pacing and interruption contract as a provider and raises first audio
    /// without issuing a provider request.
    /// </summary>
    public sealed class SimulatedCharacterSpeechBackend : ICharacterSpeechBackend
    {
        public string ProviderName => "simulated";

        public string ModelDetail(CharacterSpeechProfile profile, string text = null)
            => "deterministic";

        public bool IsAvailable => true;

        public void Warmup() { }

        public void Stop() { }

        public void Shutdown() { }

        public async Task SpeakAsync(
            string speakerKey, CharacterSpeechProfile profile,
            string text, Delivery delivery,
            string previousText, System.Action playbackStarted,
            CancellationToken cancellation)
        {
            // Cancellation is checked before playbackStarted, so a cancelled call never reports
            // that audio began.
            cancellation.ThrowIfCancellationRequested();
            // First audio is raised at once, before the simulated duration, just as a provider
            // would at playback start.
            playbackStarted?.Invoke();
            // A null profile speaks at normal speed, 1.
            float speed = profile?.WithDelivery(delivery).Speed ?? 1f;
            // The wait is cancellable, so an interruption ends the simulated line early, matching
            // real playback.
            await Task.Delay(SpeechPlaybackTiming.Estimate(text, speed), cancellation);
        }
    }
}
