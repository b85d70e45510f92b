/*
 * Checks the microphone in two ways, both on the first device Unity lists. MicPreflight.Run makes
 * a one-shot timed recording, reads back only the samples captured, measures their peak and RMS,
 * lets MicSignalCheck turn them into a verdict, and logs the resulting report. MicLevelProbe
 * instead keeps a looping capture running and feeds the newest samples to a MicLevelMeter for a
 * live meter. Level stays at zero until Start has succeeded, and Dispose stops the capture and
 * resets the meter.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace VoiceEngine.Speech
{
    /// <summary>One microphone check: the verdict and the levels it was judged on.</summary>
    public sealed class MicPreflightReport
    {
        public MicPreflightReport(MicSignalVerdict verdict, string deviceName, float rms, float peak)
        {
            Verdict = verdict;
            DeviceName = deviceName;
            Rms = rms;
            Peak = peak;
        }

        public MicSignalVerdict Verdict { get; }
        public string DeviceName { get; }
        public float Rms { get; }
        public float Peak { get; }
        public string Detail => MicSignalCheck.Describe(Verdict);
        /// <summary>
        /// Only NoDevice counts as deviceless, so a CaptureFailed report still has a device.
        /// </summary>
        public bool HasDevice => Verdict != MicSignalVerdict.NoDevice;
        public bool IsBlocking => MicSignalCheck.IsBlocking(Verdict);
    }

    /// <summary>
    /// Records a few seconds from the default microphone and judges the capture with
    /// <see cref="MicSignalCheck"/>. Runs on the main thread, as the Microphone API requires.
    /// </summary>
    public static class MicPreflight
    {
        public const int SampleRate = 16000;

        public static bool HasDevice => Microphone.devices.Length > 0;
        public static string DefaultDeviceName => HasDevice ? Microphone.devices[0] : null;

        public static async Task<MicPreflightReport> Run(float seconds)
        {
            string device = DefaultDeviceName;
            if (device == null) return Report(new MicPreflightReport(MicSignalVerdict.NoDevice, null, 0f, 0f));
            // The clip is whole seconds long and at least one, so a 2.3 s check records into a 3 s
            // clip but stops after 2.3 s.
            int lengthSeconds = Math.Max(1, Mathf.CeilToInt(seconds));
            AudioClip clip = Microphone.Start(device, false, lengthSeconds, SampleRate);
            if (clip == null) return Report(new MicPreflightReport(MicSignalVerdict.CaptureFailed, device, 0f, 0f));
            // The wait is at least 0.1 s, even when seconds is zero or negative.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.1f, seconds)));
            int recorded = Microphone.GetPosition(device);
            // A non-looping clip that filled up stops recording and may report position 0, so in
            // that case the whole clip counts as recorded.
            if (recorded <= 0 && !Microphone.IsRecording(device)) recorded = clip.samples;
            Microphone.End(device);
            // The count is clamped to 0..clip.samples, so a bad position cannot size the buffer
            // past the clip.
            var samples = new float[Math.Max(0, Math.Min(recorded, clip.samples))];
            // An empty buffer or a failed read leaves captured false, which Evaluate receives
            // along with zero levels.
            bool captured = samples.Length > 0 && clip.GetData(samples, 0);
            float peak = 0f;
            foreach (float sample in samples) peak = Math.Max(peak, Math.Abs(sample));
            float rms = MicLevelMeter.Rms(samples, 0, samples.Length);
            UnityEngine.Object.Destroy(clip);
            return Report(new MicPreflightReport(MicSignalCheck.Evaluate(true, captured, rms, peak), device, rms, peak));
        }

        private static MicPreflightReport Report(MicPreflightReport report)
        {
            Debug.Log($"[mic] preflight verdict={report.Verdict} device='{report.DeviceName ?? "none"}' rms={report.Rms:F4} peak={report.Peak:F3}");
            return report;
        }
    }

    /// <summary>
    /// Live input level for a meter: records the default microphone into a looping clip and
    /// smooths the energy of the newest samples each frame with <see cref="MicLevelMeter"/>.
    /// </summary>
    public sealed class MicLevelProbe : IDisposable
    {
        private const int WindowSamples = 1024;
        private readonly MicLevelMeter _meter = new MicLevelMeter();
        private readonly float[] _window = new float[WindowSamples];
        private string _device;
        private AudioClip _clip;
        private float _lastRead;
        private float _level;

        public bool IsRunning => _clip != null && Microphone.IsRecording(_device);

        /// <summary>The smoothed level in 0..1, advanced once per frame when read.</summary>
        public float Level
        {
            get
            {
                // Level advances at most once per frame: a second read in the same frame, or any
                // read while stopped, returns the cached value.
                if (!IsRunning || Time.unscaledTime == _lastRead) return _level;
                float dt = Time.unscaledTime - _lastRead;
                _lastRead = Time.unscaledTime;
                int position = Microphone.GetPosition(_device);
                int start = position - WindowSamples;
                // The window ends at the write position and wraps back into the looping clip; with
                // 16000 samples, position 300 gives start 15276.
                if (start < 0) start += _clip.samples;
                // At position 0 nothing has been written yet, so silence is pushed.
                _meter.Push(position > 0 && _clip.GetData(_window, start) ? MicLevelMeter.Rms(_window, 0, WindowSamples) : 0f, dt);
                return _level = _meter.Level;
            }
        }

        public void Start()
        {
            if (IsRunning) return;
            _device = MicPreflight.DefaultDeviceName;
            if (_device == null) return;
            _clip = Microphone.Start(_device, true, 1, MicPreflight.SampleRate);
            // Setting this here makes the first dt measure time since Start.
            _lastRead = Time.unscaledTime;
        }

        public void Dispose()
        {
            // When nothing was started or Dispose already ran, a call does nothing.
            if (_clip == null) return;
            Microphone.End(_device);
            UnityEngine.Object.Destroy(_clip);
            _clip = null;
            _meter.Reset();
            _level = 0f;
        }
    }
}
