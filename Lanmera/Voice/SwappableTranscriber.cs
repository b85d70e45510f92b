/*
 * Wraps a speech transcriber so the backend can be replaced at runtime. Every call is forwarded to
 * the current inner transcriber. A swap requested while that transcriber is recording is held as
 * pending until TryApplyPending finds recording stopped.
 */
using System;
using System.Threading.Tasks;
using VoiceEngine.Speech;

namespace Lanmera.Voice
{
    /// <summary>A runtime wrapper letting the STT backend be swapped between utterances.</summary>
    public sealed class SwappableTranscriber : ISpeechTranscriber
    {
        /// <summary>
        /// The active backend. It is never null, because the constructor rejects null and the
        /// methods below assign only non-null values.
        /// </summary>
        ISpeechTranscriber _inner;
        ISpeechTranscriber _pending;

        public SwappableTranscriber(ISpeechTranscriber initial)
        {
            _inner = initial ?? throw new ArgumentNullException(nameof(initial));
        }

        public ISpeechTranscriber Current => _inner;
        public bool HasPendingSwap => _pending != null;

        /// <summary>
        /// Null, or the current backend, clears any pending swap and returns false or true
        /// respectively. While recording, the new backend is stored as pending and the call returns
        /// false. Otherwise the swap happens at once and the call returns true.
        /// </summary>
        public bool SetBackend(ISpeechTranscriber next)
        {
            if (next == null || ReferenceEquals(next, _inner))
            {
                _pending = null;
                return next != null;
            }
            if (_inner.IsRecording)
            {
                _pending = next; // deferred until the in-progress utterance resolves
                return false;
            }
            _inner = next;
            _pending = null;
            return true;
        }

        /// <summary>
        /// A pending backend is applied only through this method, and only once recording has
        /// stopped.
        /// </summary>
        public void TryApplyPending()
        {
            if (_pending == null || _inner.IsRecording)
            {
                return;
            }
            _inner = _pending;
            _pending = null;
        }

        /// <summary>
        /// These members read _inner on every call, so they report the new backend as soon as a
        /// swap takes effect.
        /// </summary>
        public bool IsRecording => _inner.IsRecording;
        public bool HasMic => _inner.HasMic;
        public double LastTranscriptionMs => _inner.LastTranscriptionMs;
        public float LastCaptureSeconds => _inner.LastCaptureSeconds;
        public bool LastCaptureTruncated => _inner.LastCaptureTruncated;
        public float CurrentLevel => _inner.CurrentLevel;

        public bool StartRecording(out string error) => _inner.StartRecording(out error);
        public Task<string> StopAndTranscribe() => _inner.StopAndTranscribe();
        public void Cancel() => _inner.Cancel();
    }
}
