/*
 * Holds push-to-talk tests in two classes that share one collection with the voice services and
 * speech-to-text fixtures, which runs alone. VoiceInputTests start editor-mode single-player
 * processes that hold V. Each run's log is then followed from the chosen AI stack through
 * transcription to a dispatched gather order and the spoken reply, plus the no-microphone, silence
 * and missing-key cases. VoiceInputRuleTests call the transcriber classes directly. Capture
 * subclasses WholeTurnMicTranscriber to keep the WAV and script answers, MicLevelMeter is checked
 * with numbers, and ScriptedRealtime is a WebSocket server that scripts realtime transcription
 * events.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoiceEngine;
using VoiceEngine.Speech;
using Xunit;

namespace Lanmera.Tests
{
    /// <summary>
    /// Editor-mode players share one Logs folder, and the microphone WAV and service addresses are process settings, so
    /// these tests run alone; the speech-to-text stand-in's microphone hears "Mel gather berries". ElevenLabs' speech to
    /// text is answered by the voice stand-in, as ElevenLabs' one host answers both.
    /// </summary>
    [CollectionDefinition(nameof(VoiceInputTests), DisableParallelization = true)]
    public class VoiceInputCollection : ICollectionFixture<VoiceServices>, ICollectionFixture<SpeechToTextService> { }

    /// <summary>Push to talk: holding V records the microphone, a transcriber turns it into text and the turn runs.</summary>
    [Collection(nameof(VoiceInputTests))]
    public class VoiceInputTests
    {
        /// <summary>
        /// Resolves to a Logs folder one level above the test binaries; the first test reads the
        /// editor player's console log from there.
        /// </summary>
        static readonly string EditorLogs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Logs"));
        readonly VoiceServices _services;
        readonly SpeechToTextService _speechToText;
        public VoiceInputTests(VoiceServices services, SpeechToTextService speechToText) { _services = services; _speechToText = speechToText; }

        /// <summary>
        /// An editor single player holding V for the length of what its microphone hears; started with --singleplayer,
        /// or from the start screen through the given clicks. The only speech-to-text key is ElevenLabs'.
        /// </summary>
        PlayerRun HoldV(double seconds, Dictionary<string, string> extra = null, params string[] clicks)
        {
            // The voice services fixture supplies the base settings, the editor flag is added, and
            // extra entries override them; an empty value, as for LANMERA_HOST_MIC_WAV, replaces
            // rather than removes.
            var settings = _services.Settings();
            settings["LANMERA_HOST_EDITOR"] = "1";
            foreach (var setting in extra ?? new()) settings[setting.Key] = setting.Value;
            // With clicks, the player starts with empty arguments and each click is followed by a
            // 0.1 s wait before the next.
            var run = new PlayerRun(clicks.Length == 0 ? "--singleplayer" : "", settings);
            foreach (string click in clicks) { run.Send("click " + click); run.Send("wait 0.1"); }
            // The scenario's first beat may take up to 60 s. Commands are sent in order, so key up
            // follows only after the wait of the given length.
            Assert.True(run.WaitFor("[scenario] server beat-entered beat=01-wake-at-camp", 60), run.Output);
            // The --singleplayer start's microphone check has the one device to itself until its verdict.
            if (clicks.Length == 0) Assert.True(run.WaitFor("[mic] preflight verdict="), run.Output);
            run.Send("key down V");
            run.Send($"wait {seconds}");
            run.Send("key up V");
            return run;
        }

        /// <summary>
        /// The default stack's ElevenLabs Scribe and Deepgram Nova-2 picked on the AI models card each get the turn with
        /// the vocabulary's key terms; the stand-ins hear only those words, so "gather" comes back as another.
        /// </summary>
        [Fact]
        public void HoldingV_OverASpokenOrder_TheChosenServiceTranscribesIt_AndTheMatchCarriesItOut()
        {
            // Both runs play at once: one on the default stack, and one that picks Deepgram on the
            // models card through the start screen and is given a Deepgram key.
            using var run = HoldV(1.8);
            using var deepgram = HoldV(1.8, new() { ["DEEPGRAM_API_KEY"] = "test-key" }, "▸ AI models (testing)", "Deepgram Nova-2", "Single Player", "Start");
            // The trailing space makes the match stop right after the model name.
            Assert.True(run.WaitFor("[voice] ai stack stt=elevenlabs/scribe_v2 "), run.Output);
            Assert.True(run.WaitFor("[stt] recording started"), run.Output);
            Assert.True(_services.WaitFor("[tts] speech-to-text scribe_v2: "), _services.Output);
            Assert.Contains("language en, keyterms \"Lanmera Bork Mel Dut Grix tribe chief camp", _services.Output);
            Assert.True(run.WaitFor("[stt] heard: \"Mel "), run.Output);
            Assert.True(run.WaitFor("[dispatch] gather({\"who\":[\"Mel\"],\"what\":\"berries\"})"), run.Output);
            Assert.True(run.WaitFor("executed=True: Mel go get berries, chief."), run.Output);
            Assert.True(run.WaitFor("[tts] Lanmera via elevenlabs eleven_flash_v2_5 turn=network:"), run.Output);
            Assert.Contains("[stt] heard: \"Mel ", File.ReadAllText(Path.Combine(EditorLogs, "uncle-lanmera-console.log")));

            // The asterisk is part of the logged text and is matched literally.
            Assert.True(deepgram.WaitFor("[voice] ai stack stt=deepgram/nova-2* "), deepgram.Output);
            Assert.True(_speechToText.WaitFor("[stt] deepgram nova-2: "), deepgram.Output);
            Assert.True(deepgram.WaitFor("[dispatch] gather({\"who\":[\"Mel\"],\"what\":\"berries\"})"), deepgram.Output);
            // Neither run may have dropped to its fallback transcriber.
            Assert.DoesNotContain("primary transcriber failed", run.Output + deepgram.Output);
        }

        [Fact]
        public void NoMicrophone_GivesTheTypedFallback_SilenceSendsNoOrder_AndAFailedTranscriberFallsToTheOther()
        {
            // The silent WAV is a tone of amplitude 0 at a unique temp path, deleted in finally.
            string silence = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N") + ".wav");
            PlayerPresentationTests.WriteTone(silence, 0f);
            try
            {
                // The three runs cover an empty microphone path, a silent WAV, and a blank
                // ElevenLabs key with an OpenAI key set so the fallback has something to use.
                using var none = HoldV(0.5, new() { ["LANMERA_HOST_MIC_WAV"] = "" });
                using var quiet = HoldV(2.2, new() { ["LANMERA_HOST_MIC_WAV"] = silence });
                using var keyless = HoldV(1.8, new() { ["ELEVENLABS_API_KEY"] = "", ["OPENAI_API_KEY"] = "test-key" });

                Assert.True(none.WaitFor("[stt] recording unavailable: no microphone detected; typed fallback requested"), none.Output);
                // "2." matches any logged length beginning with 2 after the 2.2 s hold.
                Assert.True(quiet.WaitFor("[stt] dropped: no transcript from 2."), quiet.Output);
                Assert.True(quiet.WaitFor("[Lanmera cue] Words lost in wind. Say again, chief?"), quiet.Output);
                Assert.True(keyless.WaitFor("[stt] ELEVENLABS_API_KEY is not set."), keyless.Output);
                Assert.True(keyless.WaitFor("[stt] primary transcriber failed; trying configured fallback"), keyless.Output);
                Assert.True(keyless.WaitFor("[stt] heard: \"Mel "), keyless.Output);
                Assert.True(_speechToText.WaitFor("[stt] openai gpt-transcribe: "), keyless.Output);
                // After another 3 s of waiting, recording must still never have started on the run
                // without a microphone.
                none.Send("wait 3");
                Assert.False(none.WaitFor("[stt] recording started", 3), none.Output);
                // Neither the no-microphone run nor the silent run may dispatch an order.
                foreach (var run in new[] { none, quiet }) Assert.DoesNotContain("[dispatch]", run.Output);
            }
            finally { File.Delete(silence); }
        }
    }

    /// <summary>The rules push to talk rests on: the whole-turn capture, its fallback, the mic level and the realtime events.</summary>
    [Collection(nameof(VoiceInputTests))]
    public class VoiceInputRuleTests
    {
        /// <summary>A whole-turn transcriber that keeps the WAV it is handed and answers what it is told to.</summary>
        sealed class Capture : WholeTurnMicTranscriber
        {
            /// <summary>
            /// Wav keeps the last WAV handed to TranscribeWav, and Answer can be replaced between
            /// holds to script the result.
            /// </summary>
            public byte[] Wav;
            public Func<string> Answer = () => "heard";
            /// <summary>
            /// cap becomes MaxCaptureSeconds, 90 by default; the rule tests use 1 to force
            /// truncation.
            /// </summary>
            public Capture(int cap = 90) : base(new SttOptions { BiasPrompt = "orders", MaxCaptureSeconds = cap }) { }
            /// <summary>
            /// Sets LastTranscriptionMs to 5 on every call. An Answer that throws escapes
            /// TranscribeWav synchronously rather than as a faulted task.
            /// </summary>
            protected override Task<string> TranscribeWav(byte[] wav) { Wav = wav; LastTranscriptionMs = 5; return Task.FromResult(Answer()); }
            /// <summary>
            /// Exposes the protected EncodeWav for one channel at the base SampleRate, so the
            /// sample encoding can be checked directly.
            /// </summary>
            public static byte[] Encode(params float[] samples) => EncodeWav(samples, 1, SampleRate);
        }

        /// <summary>
        /// Pumps one frame at a time until the task completes. GetAwaiter().GetResult() rethrows
        /// the original exception rather than an AggregateException, which lets Assert.Throws match
        /// InvalidOperationException below.
        /// </summary>
        static T Run<T>(Task<T> task)
        {
            while (!task.IsCompleted) TranscriberTests.Frames(0);
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public void WholeTurnCapture_IsEncodedAs16BitMonoWav_AndStopsAtTheCapWithWhatItHeard()
        {
            // With a 1 s cap and a 1.5 s hold, the capture is truncated to exactly 1 s.
            var capped = new Capture(cap: 1);
            Assert.Equal("heard", TranscriberTests.Hold(capped, 1.5));
            Assert.True(capped.LastCaptureTruncated);
            Assert.Equal(1f, capped.LastCaptureSeconds);
            byte[] wav = capped.Wav;
            // One second at 16000 Hz with 2 bytes per sample gives 32000 data bytes after a
            // 44-byte header, and the RIFF size field is 36 + 32000.
            Assert.Equal(44 + 32000, wav.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(36 + 32000, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            // The fmt fields read as PCM format 1, 1 channel, 16000 Hz, 32000 bytes per second,
            // 2-byte blocks and 16 bits per sample.
            Assert.Equal((1, 1, 16000, 32000, 2, 16), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24),
                BitConverter.ToInt32(wav, 28), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34)));
            Assert.Equal(("data", 32000), (Encoding.ASCII.GetString(wav, 36, 4), BitConverter.ToInt32(wav, 40)));
            // At least one of the 16000 samples must be non-zero, so the capture really heard the
            // microphone.
            Assert.Contains(Enumerable.Range(0, 16000), i => BitConverter.ToInt16(wav, 44 + 2 * i) != 0);

            var held = new Capture();
            TranscriberTests.Hold(held, 0.5);
            Assert.False(held.LastCaptureTruncated);
            // A 0.5 s hold under the 90 s cap is not truncated and should measure between 0.45 and
            // 0.8 s.
            Assert.InRange(held.LastCaptureSeconds, 0.45f, 0.8f);

            // Overdriven samples clamp instead of wrapping; a release with no press transcribes nothing.
            byte[] loud = Capture.Encode(2f, -2f, 0.5f);
            // The samples 2, -2 and 0.5 encode as 32767, -32767 and 16383: clamped symmetrically,
            // and 0.5 × 32767 = 16383.5 truncated.
            Assert.Equal(new short[] { 32767, -32767, 16383 }, new[] { 44, 46, 48 }.Select(at => BitConverter.ToInt16(loud, at)));
            var idle = new Capture();
            // Stopping with no recording started returns null, and TranscribeWav is never called.
            Assert.Null(Run(idle.StopAndTranscribe()));
            Assert.Null(idle.Wav);
        }

        [Fact]
        public void WholeTurnFallback_TakesOverWhenThePrimaryFailsOrThrows_NotForAnEmptyTranscript_NorAsItsOwn()
        {
            var primary = new Capture();
            var fallback = new Capture { Answer = () => "from the fallback" };
            primary.SetFallback(fallback);
            // A null answer from the primary hands the turn to the fallback. LastTranscriptionMs
            // becomes 10, which is 5 from each, and both received the same WAV array.
            primary.Answer = () => null;
            Assert.Equal("from the fallback", TranscriberTests.Hold(primary, 0.3));
            Assert.Equal(10, primary.LastTranscriptionMs);
            Assert.Same(primary.Wav, fallback.Wav);
            // A primary that throws also falls back, but an empty string is returned as is.
            primary.Answer = () => throw new InvalidOperationException("offline");
            Assert.Equal("from the fallback", TranscriberTests.Hold(primary, 0.3));
            primary.Answer = () => "";
            Assert.Equal("", TranscriberTests.Hold(primary, 0.3));

            // With itself set as its own fallback, the primary's exception surfaces through Run
            // instead of being retried.
            primary.SetFallback(primary);
            primary.Answer = () => throw new InvalidOperationException("offline");
            Assert.True(primary.StartRecording(out _));
            TranscriberTests.Frames(0.3);
            Assert.Throws<InvalidOperationException>(() => Run(primary.StopAndTranscribe()));
        }

        [Fact]
        public void MicLevel_FollowsSpeechWithFastAttackAndSlowDecay_AndReadsZeroWhenIdleOrSilent()
        {
            // The expected levels fit a target of 6 × rms capped at 1, approached at 24 per second
            // when rising and 4 per second when falling. For example, 0.01 s × 24 = 0.24, then 0.6
            // - 0.05 × 4 = 0.4.
            var meter = new MicLevelMeter(6f, 24f, 4f);
            meter.Push(0.1f, 0.01f);
            Assert.Equal(0.24f, meter.Level, 4);
            meter.Push(0.1f, 1f);
            Assert.Equal(0.6f, meter.Level, 4);
            meter.Push(0f, 0.05f);
            Assert.Equal(0.4f, meter.Level, 4);
            meter.Push(1f, 1f);
            Assert.Equal(1f, meter.Level);
            // Rms takes a start index and a count: 0.5 and -0.5 give 0.5 and the 9 is outside the
            // range, while a start past the end gives 0.
            Assert.Equal(0.5f, MicLevelMeter.Rms(new[] { 0.5f, -0.5f, 9f }, 0, 2));
            Assert.Equal(0f, MicLevelMeter.Rms(new[] { 0.5f }, 3, 2));

            var stt = new Capture();
            // The level is 0 before recording, must peak between 0.2 and 1 over about 0.8 s of the
            // spoken WAV, and returns to 0 after stop.
            Assert.Equal(0f, stt.CurrentLevel);
            Assert.True(stt.StartRecording(out _));
            float peak = 0f;
            for (int frame = 0; frame < 40; frame++) { TranscriberTests.Frames(0.02); peak = Math.Max(peak, stt.CurrentLevel); }
            Assert.InRange(peak, 0.2f, 1f);
            Run(stt.StopAndTranscribe());
            Assert.Equal(0f, stt.CurrentLevel);

            // The microphone is pointed at silence for the rest of the test, and the previous path
            // is restored in finally.
            string mic = Environment.GetEnvironmentVariable("LANMERA_HOST_MIC_WAV");
            string silence = Path.Combine(Path.GetTempPath(), "lanmera-test-" + Guid.NewGuid().ToString("N") + ".wav");
            PlayerPresentationTests.WriteTone(silence, 0f);
            Environment.SetEnvironmentVariable("LANMERA_HOST_MIC_WAV", silence);
            try
            {
                Assert.True(stt.StartRecording(out _));
                // On a silent microphone the level must stay exactly 0 on every frame.
                for (int frame = 0; frame < 20; frame++) { TranscriberTests.Frames(0.02); Assert.Equal(0f, stt.CurrentLevel); }
                stt.Cancel();
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANMERA_HOST_MIC_WAV", mic);
                File.Delete(silence);
            }
        }

        /// <summary>
        /// A realtime service that answers each connection's first commit with the committed id, a completion for an older
        /// item, a delta and the completion, and any later commit with a failed transcription.
        /// </summary>
        sealed class ScriptedRealtime : IDisposable
        {
            readonly HttpListener _listener = new();
            public int Connections;
            public readonly ConcurrentQueue<string> Received = new();

            public ScriptedRealtime(int port)
            {
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                _ = Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        // Each HTTP request counts as one connection and is upgraded to a
                        // WebSocket. Serve is not awaited, so connections are handled side by
                        // side.
                        Interlocked.Increment(ref Connections);
                        _ = Serve((await context.AcceptWebSocketAsync(null)).WebSocket);
                    }
                });
            }

            /// <summary>
            /// Reassembles each possibly fragmented message into one buffer, records its type, and
            /// stops on a close frame or a socket error; the commit count is kept per connection.
            /// </summary>
            async Task Serve(WebSocket socket)
            {
                int commits = 0;
                var buffer = new byte[1 << 16];
                while (socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        try { result = await socket.ReceiveAsync(buffer, CancellationToken.None); }
                        catch (WebSocketException) { return; }
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    string type = (string)JObject.Parse(Encoding.UTF8.GetString(message.ToArray()))["type"];
                    Received.Enqueue(type);
                    // A session.update is answered with session.updated.
                    if (type == "session.update") await Send(socket, new JObject { ["type"] = "session.updated" });
                    if (type != "input_audio_buffer.commit") continue;
                    const string Event = "conversation.item.input_audio_transcription.";
                    // The second and every later commit on the same connection get a failed
                    // transcription for item_3.
                    if (++commits > 1)
                    {
                        await Send(socket, new JObject { ["type"] = Event + "failed", ["item_id"] = "item_3", ["error"] = new JObject { ["message"] = "audio unreadable" } });
                        continue;
                    }
                    // The first commit gets, in order: committed for item_2, a completion for the
                    // older item_1 that must be ignored, a delta, and item_2's completion with
                    // padded text that must come back trimmed.
                    await Send(socket, new JObject { ["type"] = "input_audio_buffer.committed", ["item_id"] = "item_2" });
                    await Send(socket, new JObject { ["type"] = Event + "completed", ["item_id"] = "item_1", ["transcript"] = "stale words" });
                    await Send(socket, new JObject { ["type"] = Event + "delta", ["item_id"] = "item_2", ["delta"] = "Mel gather" });
                    await Send(socket, new JObject { ["type"] = Event + "completed", ["item_id"] = "item_2", ["transcript"] = " Mel gather berries " });
                }
            }

            static Task Send(WebSocket socket, JObject message) =>
                socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void Realtime_TakesTheCommittedItemsTranscript_LogsDeltas_EndsAFailedTurnAndReconnects_AndClearsAShortPress()
        {
            // The fixture's OpenAI address is saved so finally can restore it.
            string service = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
            int port = PlayerRun.FreePort();
            using var server = new ScriptedRealtime(port);
            var logs = new ConcurrentQueue<string>();
            Application.LogCallback log = (message, _, _) => logs.Enqueue(message);
            Application.logMessageReceivedThreaded += log;
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{port}/v1");
            try
            {
                var stt = new OpenAiRealtimeTranscriber(new SttOptions { ApiKeyOverride = "test-key", BiasPrompt = "Mel gather berries" });
                // The first turn returns item_2's trimmed transcript, and its delta is logged with
                // the [stt~] prefix.
                Assert.Equal("Mel gather berries", TranscriberTests.Hold(stt, 0.5));
                Assert.Contains("[stt~] Mel gather", logs);
                // The second commit fails and returns null. The third turn must reconnect and
                // succeed, which makes two connections in all.
                Assert.Null(TranscriberTests.Hold(stt, 0.5));
                Assert.Contains("[stt] Realtime session failed: audio unreadable", logs);
                Assert.Equal("Mel gather berries", TranscriberTests.Hold(stt, 0.5));
                Assert.Equal(2, server.Connections);

                // Commits are counted before a 0 s hold, which is a single frame. That hold must
                // end with a clear and add no commit, and SpinUntil gives the clear up to 5 s to
                // arrive.
                int commits = server.Received.Count(type => type == "input_audio_buffer.commit");
                // Under 100 ms of audio is cleared from the service's buffer, never committed.
                Assert.Null(TranscriberTests.Hold(stt, 0));
                Assert.True(SpinWait.SpinUntil(() => server.Received.LastOrDefault() == "input_audio_buffer.clear", 5000), string.Join(" ", server.Received));
                Assert.Equal(commits, server.Received.Count(type => type == "input_audio_buffer.commit"));
                stt.Cancel();
            }
            finally
            {
                Application.logMessageReceivedThreaded -= log;
                Environment.SetEnvironmentVariable("OPENAI_BASE_URL", service);
            }
        }
    }
}
