// Stand-in for the Unity engine: a microphone that records a WAV file. With LANMERA_HOST_MIC_WAV naming an existing 16-bit PCM WAV
// there is one device (named after the file) whose recording is that file, mixed to mono and resampled, arriving as real time
// passes and followed by silence; with no such file there is no device.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Microphone
    {
        const int MinFrequency = 16000, MaxFrequency = 48000;

        sealed class Recording
        {
            internal AudioClip Clip;
            internal bool Loop, Active;
            internal int Frequency;
            internal float[] Source;
            internal System.Diagnostics.Stopwatch Watch;
            internal long Written;
        }

        static readonly object Gate = new object();
        static Recording _recording;
        static string _cacheKey;
        static float[] _cacheSamples;

        static string WavPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("LANMERA_HOST_MIC_WAV");
                return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
            }
        }

        static string DeviceName(string path) => Path.GetFileName(path);

        static bool IsDevice(string deviceName)
        {
            var path = WavPath;
            return path != null && (string.IsNullOrEmpty(deviceName) || deviceName == DeviceName(path));
        }

        public static string[] devices
        {
            get
            {
                var path = WavPath;
                return path == null ? Array.Empty<string>() : new[] { DeviceName(path) };
            }
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var path = WavPath;
            if (!IsDevice(deviceName))
            {
                Debug.LogError(path == null ? "Microphone.Start: no microphone device is present" : "Microphone.Start: the device " + deviceName + " does not exist");
                return null;
            }
            if (lengthSec <= 0)
            {
                Debug.LogError("Length of recording must be greater than zero seconds (was: " + lengthSec + " seconds)");
                return null;
            }
            if (frequency <= 0) frequency = MaxFrequency;
            float[] source;
            try { source = LoadWav(path, frequency); }
            catch (Exception e)
            {
                Debug.LogError("Microphone: cannot read " + path + ": " + e.Message);
                source = Array.Empty<float>();
            }
            lock (Gate)
            {
                Stop();
                var clip = AudioClip.CreateRecording("Microphone", (int)Math.Min(int.MaxValue, (long)lengthSec * frequency), frequency);
                var rec = new Recording { Clip = clip, Loop = loop, Active = true, Frequency = frequency, Source = source, Watch = System.Diagnostics.Stopwatch.StartNew() };
                clip.BeforeRead = () => { lock (Gate) Pump(rec); };
                _recording = rec;
                return clip;
            }
        }

        public static void End(string deviceName)
        {
            if (!IsDevice(deviceName)) return;
            lock (Gate) Stop();
        }

        public static bool IsRecording(string deviceName)
        {
            if (!IsDevice(deviceName)) return false;
            lock (Gate)
            {
                if (_recording == null) return false;
                Pump(_recording);
                return _recording.Active;
            }
        }

        // The next sample the device will write into the clip; 0 when not recording.
        public static int GetPosition(string deviceName)
        {
            if (!IsDevice(deviceName)) return 0;
            lock (Gate)
            {
                if (_recording == null) return 0;
                Pump(_recording);
                return _recording.Active ? (int)(_recording.Written % _recording.Clip.samples) : 0;
            }
        }

        /// <summary>
        /// Only the file device reports a range, 16000 to 48000 Hz. In Unity, a minimum and maximum
        /// of both zero means the device takes any frequency, but this stub never reports that for
        /// a present device.
        /// </summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            if (IsDevice(deviceName)) { minFreq = MinFrequency; maxFreq = MaxFrequency; }
            else { minFreq = 0; maxFreq = 0; }
        }

        static void Stop()
        {
            if (_recording == null) return;
            Pump(_recording);
            _recording.Active = false;
            _recording.Clip.BeforeRead = null;
            _recording = null;
        }

        // Writes the samples that real time has produced since the last call (only the last clip-length of them when looping).
        static void Pump(Recording r)
        {
            if (!r.Active) return;
            int length = r.Clip.samples;
            long target = (long)(r.Watch.Elapsed.TotalSeconds * r.Frequency);
            bool full = !r.Loop && target >= length;
            if (full) target = length;
            for (long i = Math.Max(r.Written, target - length); i < target; i++)
                r.Clip.WriteFrame(i, i < r.Source.Length ? r.Source[i] : 0f);
            r.Written = Math.Max(r.Written, target);
            if (full)
            {
                r.Active = false;
                r.Clip.BeforeRead = null;
            }
        }

        // A 16-bit PCM WAV, channels averaged to mono, resampled linearly to the frequency.
        static float[] LoadWav(string path, int frequency)
        {
            var key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + frequency;
            lock (Gate) if (key == _cacheKey) return _cacheSamples;
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, dataAt = -1, dataLength = 0;
            int at = 12;
            while (at + 8 <= bytes.Length)
            {
                var id = Encoding.ASCII.GetString(bytes, at, 4);
                long size = BitConverter.ToUInt32(bytes, at + 4);
                int body = at + 8;
                long available = bytes.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    dataLength = (int)Math.Min(size, available);
                    break;
                }
                at = (int)Math.Min(bytes.Length, body + size + (size & 1));
            }
            if (format != 1 || bits != 16 || channels <= 0 || rate <= 0 || dataAt < 0)
                throw new InvalidDataException($"only 16-bit PCM WAV is read (format {format}, {bits} bits, {channels} channels, {rate} Hz)");
            int frames = dataLength / (2 * channels);
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                int sum = 0;
                for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(bytes, dataAt + (f * channels + c) * 2);
                mono[f] = sum / (channels * 32768f);
            }
            float[] result;
            if (rate == frequency || frames == 0) result = mono;
            else
            {
                long outLength = (long)Math.Round(frames * (double)frequency / rate);
                result = new float[outLength];
                double step = rate / (double)frequency;
                for (long i = 0; i < outLength; i++)
                {
                    double pos = i * step;
                    long i0 = (long)pos;
                    if (i0 >= frames - 1) { result[i] = mono[frames - 1]; continue; }
                    float t = (float)(pos - i0);
                    result[i] = mono[i0] + (mono[i0 + 1] - mono[i0]) * t;
                }
            }
            lock (Gate) { _cacheKey = key; _cacheSamples = result; }
            return result;
        }
    }
}
