using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VoiceEngine.DevLoop;
using VoiceEngine.Http;
using Debug = UnityEngine.Debug;

namespace VoiceEngine.Speech
{
    /// <summary>
    /// ElevenLabs text-to-speech: one POST per line for raw 16-bit mono PCM, played through the
    /// given AudioSource. A line with audio tags goes to the profile's expressive model when it
    /// has one; otherwise the tags are stripped and the profile's model reads the words.
    /// </summary>
    public sealed class ElevenLabsCharacterSpeechBackend : ICharacterSpeechBackend
    {
        private const string BaseUrl = "https://api.elevenlabs.io";
        private const int SampleRate = 22050;

        private readonly AudioSource _source;
        private readonly IAiTraceSink _traceSink;
        private readonly string _apiKey;

        public ElevenLabsCharacterSpeechBackend(AudioSource audioSource, IAiTraceSink traceSink = null)
        {
            _source = audioSource;
            _traceSink = traceSink;
            _apiKey = EnvApiKey.Resolve("ELEVENLABS_API_KEY");
            if (string.IsNullOrEmpty(_apiKey))
                Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Tts, "ELEVENLABS_API_KEY is not set; ElevenLabs voices are unavailable."));
        }

        public string ProviderName => "elevenlabs";

        public string ModelDetail(CharacterSpeechProfile profile, string text = null)
            => Expressive(profile, text) ? profile.ExpressiveModelId : profile.ModelId;

        public bool IsAvailable => !string.IsNullOrEmpty(_apiKey);

        public void Warmup() { }

        public async Task SpeakAsync(
            string speakerKey, CharacterSpeechProfile profile,
            string text, Delivery delivery,
            string previousText, Action playbackStarted,
            CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // Without a key no request is sent; the failure hands the line to the next backend.
            if (string.IsNullOrEmpty(_apiKey)) throw new InvalidOperationException("ELEVENLABS_API_KEY is not set.");

            var shaped = profile.WithDelivery(delivery);
            bool expressive = Expressive(shaped, text);
            string model = expressive ? shaped.ExpressiveModelId : shaped.ModelId;
            // Only the expressive model performs audio tags; any other model would read them out.
            string spoken = expressive ? text : AudioTags.Strip(text);
            if (string.IsNullOrWhiteSpace(spoken)) return;

            var body = new JObject
            {
                ["text"] = spoken,
                ["model_id"] = model,
                ["voice_settings"] = new JObject
                {
                    ["stability"] = shaped.Stability,
                    ["similarity_boost"] = shaped.SimilarityBoost,
                    ["style"] = shaped.Style,
                    ["use_speaker_boost"] = shaped.UseSpeakerBoost,
                    ["speed"] = shaped.Speed,
                },
            };
            // The line before carries continuity; the expressive model does not take it.
            if (!expressive && !string.IsNullOrWhiteSpace(previousText)) body["previous_text"] = previousText;
            string requestJson = body.ToString(Formatting.None);

            string url = (EnvApiKey.Resolve("ELEVENLABS_BASE_URL") ?? BaseUrl).TrimEnd('/')
                + "/v1/text-to-speech/" + Uri.EscapeDataString(shaped.VoiceId ?? "") + "?output_format=pcm_" + SampleRate;
            float[] samples;
            using (var request = new UnityWebRequest(url, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestJson)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30,
            })
            {
                request.SetRequestHeader("content-type", "application/json");
                request.SetRequestHeader("xi-api-key", _apiKey);

                string id = Guid.NewGuid().ToString("N");
                var started = DateTime.UtcNow;
                var clock = Stopwatch.StartNew();
                string responseText = null;
                string err = null;
                bool ok = false;
                try
                {
                    using (cancellation.Register(request.Abort))
                        await request.SendWebRequest();
                    cancellation.ThrowIfCancellationRequested();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        responseText = request.downloadHandler.text;
                        throw new Exception($"ElevenLabs request failed ({request.responseCode}): {AiTrace.Redact(responseText, _apiKey)}");
                    }
                    byte[] pcm = request.downloadHandler.data ?? Array.Empty<byte>();
                    // The audio itself is not text; the trace keeps its size.
                    responseText = new JObject { ["audio_bytes"] = pcm.Length, ["sample_rate"] = SampleRate }.ToString(Formatting.None);
                    samples = Pcm16Audio.ToFloats(pcm);
                    ok = true;
                }
                catch (Exception ex)
                {
                    err = AiTrace.Redact(ex.Message, _apiKey);
                    throw;
                }
                finally
                {
                    clock.Stop();
                    AiTrace.SafeRecord(_traceSink, new AiTraceRecord(
                        id, AiOperationKind.SpeechSynthesis, "elevenlabs", model, started,
                        clock.Elapsed.TotalMilliseconds, ok,
                        request.responseCode > 0 ? (long?)request.responseCode : null,
                        AiTrace.Redact(requestJson, _apiKey),
                        AiTrace.Redact(responseText, _apiKey),
                        err));
                }
            }

            var clip = AudioClip.Create("tts-elevenlabs-" + speakerKey, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            await LocalCharacterSpeechBackend.PlayAsync(_source, clip, playbackStarted, cancellation);
        }

        public void Stop()
        {
            if (_source != null) _source.Stop();
        }

        public void Shutdown() => Stop();

        private static bool Expressive(CharacterSpeechProfile profile, string text)
            => !string.IsNullOrEmpty(profile.ExpressiveModelId) && AudioTags.Contains(text);
    }
}
