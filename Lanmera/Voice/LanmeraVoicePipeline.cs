/*
 * Builds the client-side voice command loop at runtime. A static installer creates one persistent
 * host, and Awake resolves the session's AI choice into a transcriber, a parser with the other
 * provider's parser as fallback, tribe personas and speech profiles, then wires them into a
 * VoiceCommandEngine for which this component supplies dispatch, world context and the verb list.
 * Update applies later model choices in place, and scenario cues from the multiplayer bridge are
 * voiced, then parsed into a recommendation. LanmeraVocabulary derives the transcription bias,
 * system prompt and tool schemas from the live faction colors, and LanmeraVocabularySnapshot
 * exports that vocabulary as JSON.
 */
using System;
using System.Collections.Generic;
using IxdaNo;
using Lanmera.Networking;
using Lanmera.Telemetry;
using UnityEngine;
using VoiceEngine;
using VoiceEngine.Commands;
using VoiceEngine.DevLoop;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;

namespace Lanmera.Voice
{
    /// <summary>
    /// Uncle Lanmera's voice composition, on every client process and never on a dedicated
    /// server: the chief's orders from the talk key or the command file go through the parser to
    /// the match, and the tribe answers aloud. The session's AI choice names the transcriber and
    /// the parser, dialogue and speech models; a choice published later is applied in place.
    /// </summary>
    public sealed class LanmeraVoicePipeline : MonoBehaviour, ICommandDispatcher, IWorldContextSource, ICapabilityFilter
    {
        /// <summary>FirstNightScript's first beat ends once its briefing has been heard.</summary>
        const string BriefingBeat = "01-wake-at-camp";
        /// <summary>
        /// Compared with the resolved stack's Tts id in ApplySpeechModels; any other value keeps
        /// the unwrapped profile catalog.
        /// </summary>
        const string FlashEverywhere = "elevenlabs/eleven_flash_v2_5-everywhere";

        /// <summary>
        /// Read on each access rather than cached, so every parser, transcriber and persona built
        /// here gets whatever sink the telemetry registry holds at that moment.
        /// </summary>
        static IAiTraceSink Sink => ClientTelemetryRegistry.AiTraceSink;

        VoiceCommandEngine _engine;
        ICommandParser _parser;
        SwappableTranscriber _stt;
        TribeRoster _roster;
        SpeechRuntimeConfig _speech;
        /// <summary>
        /// The profile resolver as first built by the speech config. ApplySpeechModels always wraps
        /// or restores this original, so repeated swaps never stack one wrapper on another.
        /// </summary>
        ISpeakerProfileResolver _voiceCatalog;

        /// <summary>
        /// Runs once after the first scene loads, so the bootstrap can be queried before deciding
        /// whether a voice host is needed at all.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // The bootstrap installed first settles whether this process is the dedicated server.
            MultiplayerBootstrap.EnsureInstalled();
            // A dedicated server process gets no voice host, microphone or speakers.
            if (MultiplayerBootstrap.IsServerProcess) return;
            var host = new GameObject("Lanmera Voice");
            // The host survives scene loads, so the engine, its subscriptions and the audio source
            // persist for the whole process.
            DontDestroyOnLoad(host);
            host.AddComponent<LanmeraVoicePipeline>();
        }

        void Awake()
        {
            DevelopmentFiles.Current.StartConsoleMirror();
            // A choice already published before start is consumed here, so Update does not apply
            // it a second time on the first frame.
            bool pending = AiModelConfigState.TryTakePending(out var config);
            // Passing whether a pending choice was taken means only a consumed choice is marked
            // applied; with none pending, Resolve still runs on the default config.
            var stack = Resolve(config, pending);
            var vocabulary = new LanmeraVocabulary();
            ICommandParser gemini = new GeminiCommandParser(vocabulary, traceSink: Sink);
            ICommandParser anthropic = new AnthropicCommandParser(vocabulary);
            // The choice names the parser; the other provider's parser is its fallback.
            bool claude = stack.Parser.StartsWith("anthropic/", StringComparison.Ordinal);
            _parser = claude ? anthropic : gemini;
            _parser.Model = ModelOf(stack.Parser);
            // Wrapped in a swappable holder so Update can change the backend later without
            // rebuilding the engine that holds this reference.
            _stt = new SwappableTranscriber(Transcriber(stack.Stt));
            _roster = new TribeRoster(LanmeraSpeech.Personas(Sink, ModelOf(stack.Dialogue)));
            _speech = LanmeraSpeech.RuntimeConfig(gameObject.AddComponent<AudioSource>(), Sink);
            // Captured before ApplySpeechModels runs, because that call may replace
            // _speech.Profiles with a wrapper.
            _voiceCatalog = _speech.Profiles;
            ApplySpeechModels(stack);
            var speech = new CharacterSpeechOutput(_speech);
            CharacterSpeech.Output = speech;
            // This component is passed three times, once for each interface it implements;
            // CharacterSpeech.Output is set first so any speech raised during construction already
            // has an output.
            _engine = new VoiceCommandEngine(_stt, _parser, LanmeraVocabulary.LiveRegistry(), this, _roster, this, this, speech,
                LanmeraStrings.Create(), new TurnHooks(), null, null,
                new VoiceCommandEngineOptions { ConfirmationPolicy = LanmeraStrings.ConfirmationPolicy() });
            // The fallback is whichever of the two parsers was not chosen above, so both providers
            // are always reachable.
            _engine.SetFallbackParser(claude ? gemini : anthropic);
            DevelopmentFiles.Current.AttachCommands(_engine);
            gameObject.AddComponent<VoiceCommandInputBehaviour>().Configure(_engine);
            // Subscribed last, after _engine, _roster and _parser exist, because VoiceCue uses all
            // three.
            MultiplayerGameplayBridge.ScenarioEventReceived += VoiceCue;
        }

        void Update()
        {
            // A swap asked for while the key was held waits for that utterance to resolve.
            _stt.TryApplyPending();
            // A choice published after the start (the menus, the single-player session, the join
            // assignment) applies from the next turn on.
            if (!AiModelConfigState.TryTakePending(out var config)) return;
            // Passing true because TryTakePending just succeeded, so this choice is marked
            // applied.
            var stack = Resolve(config, true);
            // Only the model string changes; the parser object chosen in Awake and the engine's
            // fallback stay as they were.
            _parser.Model = ModelOf(stack.Parser);
            _stt.SetBackend(Transcriber(stack.Stt));
            _roster.ReplaceVoices(LanmeraSpeech.Personas(Sink, ModelOf(stack.Dialogue)));
            ApplySpeechModels(stack);
        }

        /// <summary>
        /// The bridge event is static, so without this removal a destroyed host would stay
        /// reachable and keep voicing cues.
        /// </summary>
        void OnDestroy() => MultiplayerGameplayBridge.ScenarioEventReceived -= VoiceCue;

        /// <summary>A role falls back to its default when the key its choice needs is missing.</summary>
        static AiModelStack Resolve(AiSessionConfig config, bool pending)
        {
            // The key probe decides per role whether the chosen model can be used; the returned
            // SelectedBy is logged as the reason for the final stack.
            var applied = AiConfigResolver.Resolve(config, AiKeyAvailability.Probe);
            if (pending) AiModelConfigState.MarkApplied(applied);
            Debug.Log(DevLoopTags.Message("[voice]", "ai stack " + AiConfigLog.Summary(applied.Stack) + " selected_by=" + applied.SelectedBy));
            return applied.Stack;
        }

        /// <summary>
        /// Strips the provider prefix: "provider/model-name" gives "model-name". With no slash,
        /// IndexOf returns -1, so the whole id is returned unchanged.
        /// </summary>
        static string ModelOf(string id) => id.Substring(id.IndexOf('/') + 1);

        /// <summary>The transcriber the stt choice names.</summary>
        static ISpeechTranscriber Transcriber(string id)
        {
            var options = new SttOptions { BiasContext = LanmeraVocabulary.SttBias };
            // This exact id gets the realtime transcriber, which is returned with no fallback
            // attached.
            if (id == "openai/gpt-realtime-whisper") return new OpenAiRealtimeTranscriber(options);
            bool openAi = id.StartsWith("openai/", StringComparison.Ordinal);
            // Checked in order: OpenAI and ElevenLabs pass their model name on, Deepgram does not,
            // and any unrecognized id ends up with the Groq transcriber.
            WholeTurnMicTranscriber chosen = openAi ? new OpenAiTranscriber(options, Sink, ModelOf(id))
                : id.StartsWith("elevenlabs/", StringComparison.Ordinal) ? new ElevenLabsScribeTranscriber(options, Sink, ModelOf(id))
                : id.StartsWith("deepgram/", StringComparison.Ordinal) ? new DeepgramTranscriber(options, Sink)
                : new GroqWhisperTranscriber(options, Sink);
            // The other provider's whole-turn transcriber is the fallback, as the other parser is the parser's: Groq's
            // for OpenAI, OpenAI's for the rest.
            chosen.SetFallback(openAi ? new GroqWhisperTranscriber(options, Sink) : new OpenAiTranscriber(options, Sink));
            return chosen;
        }

        /// <summary>Flash everywhere voices every line with the profile's own model, never the expressive one.</summary>
        void ApplySpeechModels(AiModelStack stack) =>
            _speech.Profiles = stack.Tts == FlashEverywhere ? new WithoutExpressiveModel(_voiceCatalog) : _voiceCatalog;

        /// <summary>
        /// Decorates the original catalog: each Resolve call asks the catalog, then returns a newly
        /// built profile from that profile's fields, so callers never receive the catalog's own
        /// instance.
        /// </summary>
        sealed class WithoutExpressiveModel : ISpeakerProfileResolver
        {
            readonly ISpeakerProfileResolver _catalog;
            public WithoutExpressiveModel(ISpeakerProfileResolver catalog) { _catalog = catalog; }

            public CharacterSpeechProfile Resolve(string speakerKey)
            {
                var p = _catalog.Resolve(speakerKey);
                return new CharacterSpeechProfile(p.SpeakerKey, p.VoiceName, p.VoiceId, p.Speed, p.Stability, p.SimilarityBoost, p.ModelId, p.Style, p.UseSpeakerBoost);
            }
        }

        /// <summary>A network order is deferred: its result comes back through the bridge, which voices it.</summary>
        public DispatchResult Dispatch(ParsedCommand command) =>
            MultiplayerGameplayBridge.TryDispatch(command, out var result) ? result : null;

        /// <summary>
        /// Null when the bridge cannot build a local context, for example outside a match; callers
        /// then run without a situation block.
        /// </summary>
        public string WorldContext() => MultiplayerGameplayBridge.TryBuildLocalContext(out var context) ? context : null;

        /// <summary>
        /// Only game verbs are listed here; engine control verbs such as clarify and converse come
        /// from elsewhere.
        /// </summary>
        public IReadOnlyCollection<string> AvailableVerbs() => LanmeraCommands.GameVerbs;

        /// <summary>
        /// A scenario cue is voiced by its speaker: the character's own line for the moment, else
        /// the cue's fallback line. Hearing the briefing ends the first beat, and the orders a cue
        /// suggests stand as the recommendation that "do it" confirms.
        /// </summary>
        async void VoiceCue(ScenarioCuePayload cue)
        {
            // Beat-entered events only name the beat; only cues reach speech.
            if (cue.Kind != ScenarioCuePayload.CueKind) return;
            // An async void handler has no caller to observe a failure, so every step sits inside
            // this try and failures are only logged.
            try
            {
                var responder = _roster.ForSpeakerId(cue.SpeakerId);
                // The world context is read at this point, so the line reflects the match state at
                // the moment the cue arrives.
                string line = await responder.voice.RespondAsync(cue.Moment, WorldContext());
                // An empty or whitespace reply from the persona model falls back to the cue's
                // fixed line, so the cue is still heard.
                _engine.SpeakAs(responder.speakerId, string.IsNullOrWhiteSpace(line) ? cue.FallbackLine : line,
                    cue.Urgent ? Delivery.Urgent : Delivery.Normal);
                // Reached only after SpeakAs returns; if the persona call throws, the briefing
                // beat is not marked delivered.
                if (cue.Beat == BriefingBeat) MultiplayerGameplayBridge.MarkBriefingDelivered();
                // The cue's fallback line is parsed, not the generated line, and the world context
                // is read again after speaking; only the live registry's plan action verbs may be
                // emitted.
                var orders = await _parser.ParseAsync(cue.FallbackLine, WorldContext(), null, LanmeraVocabulary.LiveRegistry().PlanActionVerbs);
                _engine.ProposeRecommendation(orders, cue.FallbackLine, cue.Provenance);
            }
            catch (Exception exception)
            {
                // Only the exception message and the cue's beat are logged; the speech already
                // played stays played.
                Debug.LogWarning(DevLoopTags.Message(DevLoopTags.Scenario, $"cue of {cue.Beat} not fully voiced: {exception.Message}"));
            }
        }
    }

    /// <summary>Uncle Lanmera's command vocabulary and parser prompt.</summary>
    public sealed class LanmeraVocabulary : CommandVocabularyBase
    {
        /// <summary>
        /// Built once at type initialization from the static command lists; the live faction colors
        /// play no part in it.
        /// </summary>
        public static readonly SttBiasContext SttBias = BuildSttBias();
        static SttBiasContext BuildSttBias()
        {
            // A new list is built so that adding "chief" and the other words never changes
            // LanmeraCommands.Members.
            var keywords = new List<string>(LanmeraCommands.Members) { "chief" };
            // Schema values are hyphenated, so each is spoken with spaces; "rival-camp" becomes
            // "rival camp", the form a transcriber would write.
            foreach (var place in LanmeraCommands.Places) keywords.Add(Spoken(place));
            foreach (var direction in LanmeraCommands.Directions) keywords.Add(Spoken(direction));
            keywords.AddRange(LanmeraCommands.Resources);
            keywords.AddRange(LanmeraCommands.Prey);
            keywords.AddRange(LanmeraCommands.AttackTargets);
            foreach (var item in LanmeraCommands.Items) keywords.Add(Spoken(item));
            // The phrase examples are reused by LanmeraVocabularySnapshot, so changing them
            // changes the exported vocabulary too.
            return new SttBiasContext
            {
                SettingPrompt = "Prehistoric island tribe voice orders from the player-chief in a survival game.",
                Keywords = keywords,
                PhraseExamples = new[]
                {
                    "everyone follow me", "Lanmera report", "Bork hunt boar", "Mel gather berries",
                    "Grix gather wood", "Dut scout north", "go to camp", "build fire", "stop",
                    "everyone attack the rivals", "Bork attack the enemy tribe", "do it, chief",
                    "Bork take club", "put the club away"
                }
            };
        }
        /// <summary>
        /// Replaces every hyphen, so "a-b-c" becomes "a b c".
        /// </summary>
        static string Spoken(string schemaValue) => schemaValue.Replace('-', ' ');
        /// <summary>
        /// Static, fixed prompt: the full registry with the all-sizes camp rules, independent of
        /// any live session.
        /// </summary>
        public static string Prompt => Compose(LanmeraCommands.Registry, AllCampRules);

        /// <summary>
        /// The prompt is assembled in a fixed order: header, camp rules, resources, combat clause,
        /// world tail, then the semantics of registered verbs and the closing rules.
        /// </summary>
        static string Compose(VerbRegistry registry, string campRules)
        {
            // Whether combat is possible is decided only by the registry, so a registry without
            // attack gets the clause that forces clarify for hostile orders.
            bool hasAttack = registry.TryGet("attack", out _);
            var builder = new System.Text.StringBuilder(Header)
                .Append(campRules)
                .Append(WorldModelResources)
                .Append(hasAttack ? CombatAvailable : CombatUnavailable)
                .Append(WorldModelTail)
                .Append("\n\nVERB SEMANTICS");
            // Only registered verbs get a semantics line; with attack missing, its entry is
            // skipped and the prompt never describes a tool that is absent.
            foreach (var (verb, text) in VerbSemantics)
                if (registry.TryGet(verb, out _)) builder.Append("\n- ").Append(verb).Append(": ").Append(text);
            return builder.Append(Tail).ToString();
        }

        /// <summary>
        /// Ends mid-paragraph without a trailing space, because each camp rule text starts with its
        /// own leading space.
        /// </summary>
        const string Header = "You are the command parser for Uncle Lanmera, a prehistoric island survival game. " +
            "Convert the player-chief's speech into only the registered tools.\r\n\r\n" +
            "IDENTITY\r\nThe speaker is the chief of a five-member tribe. The tribe members are Lanmera " +
            "(elder and default interlocutor), Bork (hunter), Mel (forager), Dut (scout), and Grix (crafter). " +
            "They address the player as chief.\r\n\r\nWORLD MODEL\r\nThe tribe moves on one island between " +
            "the named landmarks listed in the current situation. The schema value camp always means the " +
            "speaker's own faction camp.";
        /// <summary>
        /// Used when there are no live colors at all (null), i.e. outside a live multiplayer
        /// session.
        /// </summary>
        const string SoloCampRules =
            " In singleplayer, \"enemy camp\", \"rival camp\", or \"the rivals' camp\" maps directly to " +
            "rival-camp for travel, and attack orders aimed at the enemy camp mean attack the rivals. " +
            "Never clarify to a color camp in single-player.";
        /// <summary>
        /// Used by the static Prompt and by an empty color list, covering every session size in one
        /// text.
        /// </summary>
        const string AllCampRules =
            " In singleplayer, \"enemy camp\", \"rival camp\", or \"the rivals' camp\" maps directly to " +
            "rival-camp for travel, and attack orders aimed at the enemy camp mean attack the rivals. " +
            "Never clarify to a color camp in single-player. In multiplayer, use blue-camp, red-camp, yellow-camp, " +
            "or green-camp when the chief names a color. In a two-player session rival-camp is an alias for the " +
            "other faction's camp; in a three-player session, \"rival camp\" is ambiguous and requires clarify unless " +
            "the chief names a color. In a four-player session, \"rival camp\" is ambiguous because there are three " +
            "opposing camps and requires clarify unless the chief names a color.";
        const string TwoPlayerCampRules =
            " This session has two factions, so the only camps are blue-camp and red-camp; use the color camp when " +
            "the chief names a color. In a two-player session rival-camp is an alias for the other faction's camp.";
        const string ThreePlayerCampRules =
            " This session has three factions, so the camps are blue-camp, red-camp, and yellow-camp; use the color " +
            "camp when the chief names a color. In a three-player session, \"rival camp\" is ambiguous and requires " +
            "clarify unless the chief names a color.";
        const string FourPlayerCampRules =
            " This session has four factions, so the camps are blue-camp, red-camp, yellow-camp, and green-camp; use " +
            "the color camp when the chief names a color. In a four-player session, \"rival camp\" is ambiguous " +
            "because there are three opposing camps and requires clarify unless the chief names a color.";
        /// <summary>
        /// Like the other WORLD MODEL fragments, it starts with a space to join the previous
        /// sentence.
        /// </summary>
        const string WorldModelResources =
            " Resources are berries and wood. Boar is the only huntable prey.";
        const string CombatAvailable =
            " The island has five hostile rival cavemen who can be attacked.";
        /// <summary>
        /// Paired with the registry check in Compose: when attack is absent, hostile orders are
        /// steered to clarify rather than to a nearby verb.
        /// </summary>
        const string CombatUnavailable =
            " No tool in this session can attack, fight, raid, or kill another tribe. Orders to attack, fight, " +
            "raid, ambush, or wipe out the other tribe must use clarify; never substitute go_to, scout, or hunt " +
            "for them.";
        const string WorldModelTail =
            " A campfire needs wood at the owning faction's camp and takes time to build. Current situation text is authoritative " +
            "for session size, faction colors, positions, carried resources, fire, daylight, and sightings. " +
            "Only the camps and landmarks listed in the current situation exist this session; never name, offer, " +
            "or clarify with a camp color the current situation does not list.";
        /// <summary>
        /// Declaration order sets the order of lines in the prompt; a verb absent from the registry
        /// is left out silently.
        /// </summary>
        static readonly (string verb, string text)[] VerbSemantics =
        {
            ("go_to", "travel to one named landmark only. Do not use it for gathering, hunting, scouting, following, or stopping."),
            ("gather", "collect berries or wood. Preserve every explicitly named member; if nobody is named, set who to ['tribe']."),
            ("hunt", "hunt boar only. Never translate an order to fight prowlers as hunt."),
            ("attack", "fight the hostile rival tribe. \"Attack the enemy camp\", \"attack the bad guys\", \"fight the " +
                "other tribe\", and equivalent hostile orders all target rivals. Never reduce attack intent to go_to."),
            ("scout", "observe a cardinal direction or named landmark without engaging. Direction must use the schema value."),
            ("build_fire", "build the campfire; do not emit merely because wood exists or fire was discussed."),
            ("follow_me", "follow the player-chief continuously."),
            ("stop", "stop current tasks immediately."),
            ("report", "answer a request for tribe status; it has no action side effect."),
            ("clarify", "use for an intelligible addressed request that cannot map safely or lacks a required target."),
            ("converse", "use for questions, advice, or social speech that does not order an action.")
        };
        /// <summary>
        /// The noise section's rule that "chief" alone is not a command matches the Noise set
        /// below.
        /// </summary>
        const string Tail =
            "\r\n\r\nADDRESSING AND COMPOUNDS\r\nThe who array contains exact tribe names. Words such as " +
            "everyone, all, tribe, or an order with no named member mean ['tribe']. A named member applies until another name or " +
            "everyone changes scope. Emit multiple tools in spoken order when the chief gives multiple immediate orders.\r\n\r\n" +
            "CONFIRMATIONS\r\nAn affirmative reply such as \"do it\", \"yeah\", \"yes\", \"go ahead\", or \"do that\" refers to the most recent " +
            "tribe-member suggestion or question in RECENT DIALOGUE that the chief has neither answered nor executed. Emit the " +
            "registered action tools that implement exactly that suggestion, in spoken order; emit multiple tools when it names several " +
            "actions. Unaccepted suggestions are the only dialogue-history actions that confirmations may execute. Spoken acknowledgments of " +
            "executed orders, such as \"Mel gather berries, chief.\", are never suggestions. If no live suggestion exists or " +
            "the reference is ambiguous, use clarify.\r\n" +
            "Genuinely deferred or conditional plans are unavailable; use clarify. " +
            "An \"Lanmera do it when chief says now?\"-class plan is not supported.\r\n\r\nCRISP CONSTRAINTS\r\n" +
            "Only the tools provided in this request exist. Never emit a tool that is not among them, however natural the order sounds; when " +
            "no provided tool implements what the chief asked, use clarify. Never invent a landmark, prey, resource, member, direction, or missing order. Never turn the chief's question into an " +
            "action. Never execute conversational advice. Never repeat executed commands from dialogue history; they already happened. " +
            "An unaccepted tribe suggestion is not an executed command and may be used only when the chief confirms it under " +
            "CONFIRMATIONS. Use current situation only as context, not as a fresh utterance. Clarification text " +
            "is spoken in character: never mention versions, implementation status, tools, schemas, prompts, or other developer " +
            "terminology.\r\n\r\n" +
            "NOISE AND MIC BLEED\r\nIf audio is empty, unintelligible, only filler/noise, or sounds like tribe speech, game " +
            "audio, a tribe acknowledgment of an executed order, or the parser hearing its own speaker output, emit no tool. The " +
            "word 'chief' alone and echoed lines ending in 'chief' are not commands. If intelligible speech is " +
            "clearly addressed to the tribe but unsupported, use clarify rather than guessing.";

        /// <summary>
        /// Invoked afresh on every SystemPrompt and ToolDefinitions call, so both follow players
        /// joining or leaving.
        /// </summary>
        readonly Func<IReadOnlyList<string>> _liveFactionColors;
        /// <param name="liveFactionColors">
        /// Returns the color keys of the factions currently held by live players; called on every
        /// compose. Null falls back to <see cref="LiveMultiplayerFactionColors"/>.
        /// </param>
        public LanmeraVocabulary(Func<IReadOnlyList<string>> liveFactionColors = null)
            => _liveFactionColors = liveFactionColors ?? LiveMultiplayerFactionColors;

        /// <summary>
        /// The factions currently present, read through
        /// <see cref="MultiplayerGameplayBridge.TryGetLiveFactionColors"/>.
        /// Null outside a live session.
        /// </summary>
        public static IReadOnlyList<string> LiveMultiplayerFactionColors()
            => MultiplayerGameplayBridge.TryGetLiveFactionColors(out var colors) ? colors : null;

        /// <summary>
        /// The current command registry: <see cref="LanmeraCommands.RegistryFor"/> over
        /// the live multiplayer faction colors.
        /// </summary>
        public static VerbRegistry LiveRegistry() => LanmeraCommands.RegistryFor(LiveMultiplayerFactionColors());

        /// <summary>
        /// Null selects the solo rules and an empty list the all-sizes rules; otherwise the faction
        /// count picks the text, e.g. a count of 3 gives the three-player rules, and a count below
        /// 2 falls back to the solo rules.
        /// </summary>
        static string CampRulesFor(IReadOnlyList<string> factionColorKeys)
            => factionColorKeys == null ? SoloCampRules :
               factionColorKeys.Count == 0 ? AllCampRules :
               IxdaNo.MatchVocabularyScope.FactionCount(factionColorKeys) switch
               {
                   2 => TwoPlayerCampRules,
                   3 => ThreePlayerCampRules,
                   >= 4 => FourPlayerCampRules,
                   _ => SoloCampRules
               };

        /// <summary>
        /// Tells the model that history is context only, matching the rule that executed orders in
        /// it must not be repeated.
        /// </summary>
        public override string DialogueHistoryLabel =>
            "Recent tribe dialogue (oldest first—context only; may include executed orders and unanswered suggestions):";

        public override string WorldContextLabel => "Current island situation:";
        public override string SpeakerLabel => "Chief says:";

        /// <summary>
        /// Reads the colors once so the registry and the camp rules in one prompt come from the
        /// same snapshot.
        /// </summary>
        public override string SystemPrompt()
        {
            var colors = _liveFactionColors();
            return Compose(LanmeraCommands.RegistryFor(colors), CampRulesFor(colors));
        }

        // Scope is recomputed here — from the same colors the prompt above reflects — so live
        // multiplayer tool schemas agree with the prompt.
        public override Newtonsoft.Json.Linq.JArray ToolDefinitions(IEnumerable<string> allowed = null)
            => LanmeraCommands.RegistryFor(_liveFactionColors()).ToolDefinitions(allowed == null ? null : new List<string>(allowed));

        /// <summary>
        /// Case-insensitive, so "Chief" or "UM" count as noise as well.
        /// </summary>
        static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
        { "uh", "um", "hmm", "mm", "ah", "noise", "chief" };

        /// <summary>
        /// The comparison rules live in NoiseGate; this class only supplies its word set.
        /// </summary>
        public override bool IsObviousNoise(string utterance) => NoiseGate.IsObviousNoise(utterance, Noise);
    }

    /// <summary>Language-neutral snapshot of the command vocabulary.</summary>
    public static class LanmeraVocabularySnapshot
    {
        /// <summary>
        /// Uses the static full registry, not the live one, so the snapshot does not vary with the
        /// session.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject Build()
        {
            var registry = LanmeraCommands.Registry;
            var verbs = new Newtonsoft.Json.Linq.JArray();
            // Game verbs come first and then the engine control verbs, each tagged with its
            // source.
            foreach (var name in LanmeraCommands.GameVerbs) verbs.Add(Verb(registry, name, "game"));
            foreach (var name in EngineControlVerbs) verbs.Add(Verb(registry, name, "engine"));
            return new Newtonsoft.Json.Linq.JObject
            {
                ["addressTerm"] = "chief",
                ["verbs"] = verbs,
                ["nouns"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["members"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.Members),
                    ["places"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.Places),
                    ["directions"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.Directions),
                    ["resources"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.Resources),
                    ["prey"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.Prey),
                    ["attackTargets"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.AttackTargets),
                    ["items"] = new Newtonsoft.Json.Linq.JArray(LanmeraCommands.Items)
                },
                ["phraseExamples"] = new Newtonsoft.Json.Linq.JArray(LanmeraVocabulary.SttBias.PhraseExamples)
            };
        }

        /// <summary>
        /// Listed by hand because LanmeraCommands.GameVerbs holds only the game verbs.
        /// </summary>
        static readonly string[] EngineControlVerbs = { "clarify", "converse" };

        static Newtonsoft.Json.Linq.JObject Verb(VerbRegistry registry, string name, string source)
        {
            // The result of TryGet is not checked, so every name passed in is expected to be
            // registered.
            registry.TryGet(name, out var definition);
            // A schema without a "required" array yields an empty set, so every argument is then
            // reported as optional.
            var requiredValues = definition.InputSchema["required"]?.Values<string>() ?? Array.Empty<string>();
            var required = new HashSet<string>(requiredValues);
            var args = new Newtonsoft.Json.Linq.JArray();
            // The null-forgiving cast means each input schema is expected to have a "properties"
            // object.
            foreach (var property in ((Newtonsoft.Json.Linq.JObject)definition.InputSchema["properties"]!).Properties())
            {
                var arg = new Newtonsoft.Json.Linq.JObject
                {
                    ["name"] = property.Name,
                    ["required"] = required.Contains(property.Name),
                    ["description"] = (string)property.Value["description"] ?? ""
                };
                // Cloned so the snapshot does not share JSON nodes with the registry's schema, and
                // later edits to one cannot reach the other.
                if (property.Value["enum"] is Newtonsoft.Json.Linq.JArray options) arg["options"] = options.DeepClone();
                args.Add(arg);
            }
            // Lane is exported as its enum name text, not its number.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = definition.Name,
                ["lane"] = definition.Lane.ToString(),
                ["source"] = source,
                ["description"] = definition.Description,
                ["args"] = args
            };
        }
    }
}
