// Stand-in for the Unity engine: audio clips hold real samples; audio sources hold their settings and "play" by logging the clip's name.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        float[] _data;
        // Set by the microphone that records into this clip: brings the samples up to now before a read.
        internal Action BeforeRead;

        AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            _data = new float[(long)lengthSamples * channels];
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        internal static AudioClip CreateRecording(string name, int lengthSamples, int frequency) => new AudioClip(name, lengthSamples, 1, frequency);

        // Interleaved samples from offsetSamples on, wrapping around the clip's end as Unity does.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            BeforeRead?.Invoke();
            lock (_data)
            {
                if (_data.Length == 0) return false;
                long start = Wrap((long)offsetSamples * channels);
                for (long i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            }
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            lock (_data)
            {
                if (_data.Length == 0) return false;
                long start = Wrap((long)offsetSamples * channels);
                long n = Math.Min(data.Length, _data.Length);
                for (long i = 0; i < n; i++) _data[(start + i) % _data.Length] = data[i];
            }
            return true;
        }

        // Writes one mono frame at a sample position (used by the microphone).
        internal void WriteFrame(long position, float value)
        {
            lock (_data)
            {
                long at = (position % samples) * channels;
                for (int c = 0; c < channels; c++) _data[at + c] = value;
            }
        }

        long Wrap(long index)
        {
            long m = index % _data.Length;
            return m < 0 ? m + _data.Length : m;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;

        public void Play()
        {
            if (clip != null) Debug.Log("[audio] play " + clip.name);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Debug.Log("[audio] play " + clip.name);
        }

        /// <summary>
        /// This has an empty body, because Play only logs here and nothing sounds. In Unity, Stop
        /// halts the source's playback.
        /// </summary>
        public void Stop() { }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This is fixed at 48000. Unity reports the mixing rate of the actual output device.
        /// </summary>
        public static int outputSampleRate => 48000;
    }
}
