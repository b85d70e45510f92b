/*
 * Records microphone audio and transcribes it: StartRecording reports failure through its out
 * error, StopAndTranscribe returns possibly null text, Cancel stops recording, and the properties
 * expose capture statistics.
 */
using System.Threading.Tasks;

namespace VoiceEngine.Speech
{
    public interface ISpeechTranscriber
    {
        bool IsRecording { get; }
        bool HasMic { get; }
        double LastTranscriptionMs { get; }
        float LastCaptureSeconds { get; }
        bool LastCaptureTruncated { get; }
        float CurrentLevel { get; }

        bool StartRecording(out string? error);
        Task<string?> StopAndTranscribe();
        void Cancel();
    }
}
