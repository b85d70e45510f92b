using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VoiceEngine.Commands;
using VoiceEngine.DevLoop;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// Voices character lines one after another through the runtime config's backends: Primary,
    /// then Fallback when the primary is unavailable or fails, then Simulated, each line in the
    /// speaker's profile. "!tts off" mutes it and "!tts interrupt" cuts off the line playing and
    /// the lines queued behind it.
    /// </summary>
    public sealed class CharacterSpeechOutput : ICharacterSpeechOutput, ISpeechModeControl
    {
        private readonly SpeechRuntimeConfig _config;
        private readonly SpeechStitchingTracker _stitching = new SpeechStitchingTracker();
        private CancellationTokenSource _interrupt = new CancellationTokenSource();
        private Task _queue = Task.CompletedTask;
        private bool _muted;

        public CharacterSpeechOutput(SpeechRuntimeConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public void SpeakAs(string speakerId, string line, string turnId = null, Delivery delivery = default)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (_muted)
            {
                Debug.Log(DevLoopTags.Message(DevLoopTags.Tts, $"off; not voiced: {speakerId}: \"{line}\""));
                return;
            }
            // Each line waits for the one before it, so two speakers never talk over each other.
            _queue = Speak(_queue, speakerId, line, turnId, delivery, _interrupt.Token);
        }

        public string SetMode(string mode)
        {
            if (mode != "on" && mode != "off") throw new ArgumentException($"unknown tts mode '{mode}'; use on, off or interrupt");
            _muted = mode == "off";
            if (_muted) Interrupt();
            return mode;
        }

        public void Interrupt()
        {
            _interrupt.Cancel();
            _interrupt = new CancellationTokenSource();
            _config.Primary?.Stop();
            _config.Fallback?.Stop();
            _config.Simulated?.Stop();
        }

        private async Task Speak(Task before, string speakerId, string line, string turnId, Delivery delivery, CancellationToken cancellation)
        {
            await before;
            var profile = _config.Profiles?.Resolve(speakerId);
            foreach (var backend in new[] { _config.Primary, _config.Fallback, _config.Simulated })
            {
                if (cancellation.IsCancellationRequested) return;
                if (backend == null || !backend.IsAvailable) continue;
                try
                {
                    await backend.SpeakAsync(speakerId, profile, line, delivery,
                        _stitching.PreviousTextFor(speakerId, DateTimeOffset.UtcNow),
                        () => Debug.Log(DevLoopTags.Message(DevLoopTags.Tts,
                            $"{speakerId} via {backend.ProviderName} {backend.ModelDetail(profile, line)} turn={turnId ?? "-"}: \"{line}\"")),
                        cancellation);
                    _stitching.RecordFinished(speakerId, line, DateTimeOffset.UtcNow);
                    return;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Tts, $"{backend.ProviderName} failed for {speakerId} ({ex.Message}); trying the next backend"));
                }
            }
        }
    }
}
