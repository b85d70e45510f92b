using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoiceEngine.DevLoop;
using VoiceEngine.Parsing;
using VoiceEngine.Speech;
using Debug = UnityEngine.Debug;

namespace VoiceEngine.Commands
{
    /// <summary>
    /// Domain-neutral voice command session: listening → transcribe →
    /// parse → dispatch via verb handlers → place speech via the speech
    /// output and transcript seam.
    /// </summary>
    public sealed class VoiceCommandEngine : IVoiceTurnStatus
    {
        private readonly VoiceEngine.Speech.ISpeechTranscriber _stt;
        private ICommandParser _parser;
        private ICommandParser _fallbackParser;
        private ICommandParser _lastParserUsed;
        private readonly VerbRegistry _verbs;
        private readonly ICommandDispatcher _dispatcher;
        private readonly ICharacterRoster _roster;
        private readonly IWorldContextSource _world;
        private readonly ICapabilityFilter _capabilities;
        private readonly VoiceEngine.Speech.ICharacterSpeechOutput _speech;
        private readonly EngineStrings _strings;
        private readonly TurnHooks _hooks;
        private readonly IReadOnlyList<IUtteranceInterceptor> _interceptors;
        private readonly VoiceTurnTrace _turnTrace;
        private readonly StandingRecommendationPolicy _confirmationPolicy;
        private readonly BangCommands _bangCommands;
        private readonly string _nothingSentinel;
        private readonly Func<double> _transcriptTimeSeconds;
        private readonly UtteranceGate _gate = new UtteranceGate();
        private readonly Queue<VoiceTurnTrace.Turn> _queuedTurns = new Queue<VoiceTurnTrace.Turn>();
        private readonly int _dialogueHistoryLines;
        private readonly double _parserIdleRewarmSeconds;

        private LineFileChannel _commandFile;
        private bool _listening;
        private bool _simulatedListening;
        private bool _parseSkipped;
        private bool _hasParseCompleted;
        private double _lastParseCompletedSeconds;
        private float _simulatedLevel = 0.6f;

        public string LatestResult { get; private set; } = "";
        public string LastCommandsLabel { get; private set; } = "none";

        /// <summary>The at-most-one standing recommendation. Cleared only by
        /// executing-under-it, superseding execution, or expiry.</summary>
        public RecommendationSlot<List<ParsedCommand>> Recommendation { get; } =
            new RecommendationSlot<List<ParsedCommand>>();

        public VoiceCommandEngine(
            VoiceEngine.Speech.ISpeechTranscriber stt,
            ICommandParser parser,
            VerbRegistry verbs,
            ICommandDispatcher dispatcher,
            ICharacterRoster roster,
            IWorldContextSource world,
            ICapabilityFilter capabilities,
            ICharacterSpeechOutput speech,
            EngineStrings strings,
            TurnHooks hooks,
            IReadOnlyList<IUtteranceInterceptor> interceptors,
            TranscriptConsole transcriptConsole = null,
            VoiceCommandEngineOptions options = null)
        {
            _stt = stt ?? throw new ArgumentNullException(nameof(stt));
            _parser = parser ?? throw new ArgumentNullException(nameof(parser));
            _verbs = verbs ?? throw new ArgumentNullException(nameof(verbs));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _roster = roster ?? throw new ArgumentNullException(nameof(roster));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
            _speech = speech ?? throw new ArgumentNullException(nameof(speech));
            _strings = strings ?? new EngineStrings();
            _hooks = hooks ?? new TurnHooks();
            _interceptors = interceptors ?? Array.Empty<IUtteranceInterceptor>();
            Console = transcriptConsole
                ?? new TranscriptConsole(200, playerSpeakerName: "Player");
            options = options ?? new VoiceCommandEngineOptions();
            _confirmationPolicy = options.ConfirmationPolicy ?? new StandingRecommendationPolicy(
                new[] {
                    _strings.ConfirmationUtterance, "do it", "approved", "go ahead",
                    "execute", "proceed", "yes"
                });
            _bangCommands = options.MetaCommands ?? new BangCommands();
            _nothingSentinel = string.IsNullOrWhiteSpace(options.NothingSentinel)
                ? "[nothing]"
                : options.NothingSentinel;
            _transcriptTimeSeconds = options.TranscriptTimeSeconds
                ?? (() => Time.unscaledTimeAsDouble);
            _dialogueHistoryLines = options.DialogueHistoryLines;
            _parserIdleRewarmSeconds = options.ParserIdleRewarmSeconds;
            var traceClock = Stopwatch.StartNew();
            _turnTrace = new VoiceTurnTrace(() => traceClock.Elapsed.TotalMilliseconds);
            RegisterBuiltIns();
        }

        public bool TurnInFlight => _gate.IsBusy || _listening;
        /// <summary>True while a capture is actually open on EITHER route —
        /// microphone or the typed-fallback simulation. The per-frame effect
        /// tickers gate on this (not the mic-only MicListening) so the
        /// listening swirl/blips stay on for the whole sim=on debug path
        /// instead of flickering as the toggle is re-asserted each frame.</summary>
        public bool Listening => _listening || _simulatedListening;
        public bool MicListening => _listening;
        /// <summary>LIVE 0–1 mic level while listening (0 otherwise) — drives
        /// the GUI's voice-reactive border and the console panel pulse.
        /// Under SIMULATED listening (<c>!listen on</c>) it
        /// returns a FIXED LEVEL chosen by <c>!listen on &lt;n&gt;</c>
        /// (default 0.6, mid-range) so the level-driven visuals can be
        /// exercised headlessly without a real microphone.</summary>
        public float CurrentLevel => _simulatedListening ? _simulatedLevel : _stt.CurrentLevel;
        public bool ConsoleInputFocused { get; set; }
        /// <summary>True only when the microphone route could not start and
        /// the owner has visibly been routed back to the typed console.</summary>
        public bool TypedFallbackRequested { get; private set; }
        public string LatestSpeaker { get; private set; }
        public string LastError { get; private set; }
        public TranscriptConsole Console { get; }

        /// <summary>The registered `!` meta-command names (for `--verbs`).</summary>
        public IReadOnlyCollection<string> MetaCommandNames => _bangCommands.Names;

        public void SetFallbackParser(ICommandParser fallbackParser) => _fallbackParser = fallbackParser;

        // --- microphone (press/release) or simulated --------------------

        public void StartListening()
        {
            // Ignore the mic while console input has focus so typed turns are
            // not racing with voice capture.
            if (ConsoleInputFocused) return;
            if (_listening)
            {
                // An earlier press never received its matching release (a DOWN
                // swallowed while the console field held focus — the OS eats
                // the space key-up after a FOCUS CHANGE, or two escaped down
                // events arrive with no up between them). Close that capture
                // instead of leaving the engine stuck and the rec-state log
                // dead on RECORDING.
                CancelListening("new press while a capture was still open");
            }
            ((_speech as IVoiceBargeIn))?.PlayerStartedSpeaking();
            if (!_stt.StartRecording(out string reason))
            {
                ((_speech as IVoiceBargeIn))?.PlayerFinishedSpeaking();
                TypedFallbackRequested = true;
                LatestResult = (_strings.TypedFallback ?? "").Replace("{0}", reason ?? "unknown error");
                // A warning, not an error: the typed route is an expected,
                // working configuration when the device or service is absent.
                Debug.LogWarning(DevLoopTags.Message("[stt]",
                    $"recording unavailable: {reason}; typed fallback requested"));
                return;
            }
            TypedFallbackRequested = false;
            _listening = true;
            RewarmIdleParsersIfNeeded();
            Debug.Log(DevLoopTags.Message("[stt]", "recording started"));
        }

        /// <summary>Abort the current capture without sending it: closes the
        /// open microphone session, discards the buffer, and releases barge-in.
        /// A no-op when nothing is open (a stale external cancel — a tap that
        /// never opened a capture, or a no-op console UnFocus — must not
        /// disturb an unrelated state). Idempotent so a hardware node may
        /// redeliver its cancel edge harmlessly.</summary>
        public void CancelListening(string reason)
        {
            if (!_listening) return;
            _listening = false;
            _stt.Cancel();
            ((_speech as IVoiceBargeIn))?.PlayerFinishedSpeaking();
            Debug.LogWarning(DevLoopTags.Message("[stt]",
                $"capture canceled ({reason}); audio discarded"));
        }

        public async Task StopListeningAndDispatch()
        {
            // Only the first release after a successful press proceeds; the flag is cleared before
            // the await so a second release during transcription returns here instead of
            // transcribing twice.
            if (!_listening) return;
            _listening = false;

            string utterance;
            try
            {
                // Barge-in is released in the finally block so a transcriber that throws still
                // hands the speech output back to the characters.
                utterance = await _stt.StopAndTranscribe();
            }
            finally
            {
                ((_speech as IVoiceBargeIn))?.PlayerFinishedSpeaking();
            }

            if (string.IsNullOrWhiteSpace(utterance))
            {
                // Silent-is-a-defect rule: sub-threshold audio dies quietly by
                // design, but non-trivial captures that transcribe EMPTY must
                // announce their death on both sides of the glass. The
                // previous silent idle looked exactly like "parser stopped."
                if (_stt.LastCaptureSeconds > 1.5f)
                {
                    Debug.LogWarning(DevLoopTags.Message("[stt]",
                        $"dropped: no transcript from {_stt.LastCaptureSeconds:0.0}s of captured audio"));
                    SpeakAs(_roster.Default.Item2, _strings.TransmissionLost);
                }
                return;
            }

            Debug.Log(DevLoopTags.Message("[stt]", $"heard: \"{utterance}\""));
            if (_stt.LastCaptureTruncated)
            {
                // The ring buffer rolled over: hold-start is gone unless the
                // owner releases and re-presses, so say so on the same channel
                // as the heard transcript.
                SpeakAs(_roster.Default.Item2, _strings.ClippedAtCap);
            }
            // The heard line is placed on the transcript before Submit, so the player's words show
            // ahead of any queued notice or character reply.
            Console.SubmitVoice(utterance, _transcriptTimeSeconds());
            await Submit(utterance, UtteranceSource.Voice, _stt.LastTranscriptionMs, true);
        }

        // --- core dispatch (shared by mic, typed, and @file) --------------

        public Task Submit(string utterance, UtteranceSource source, double sttMs = 0, bool announceIfQueued = false)
        {
            if (string.IsNullOrWhiteSpace(utterance)) return Task.CompletedTask;

            // The subject of this very turn may have moved on. Drop a stale
            // recommendation BEFORE the gate decides, so "fly there" connects
            // to nothing it is filling in (the conversational/gameplay
            // continuity contract).
            ExpireRecommendationIfOutOfScope();

            // Voice turns always announce when they get queued, because the speaker cannot see the
            // console; typed turns do so only when the caller asks.
            bool announceQueued = announceIfQueued || source == UtteranceSource.Voice;
            if (_gate.TryDispatch(utterance, announceQueued, source, out var reserved))
                return RunTurn(utterance, source, sttMs, null);

            // When the gate neither runs nor reserves the utterance, it is dropped with no trace
            // turn and no announcement.
            if (reserved)
            {
                // Reserve the Turn id at capture-END hand-off, not
                // dequeue, so the queue contract and queued dropouts can quote
                // a stable turn id while the buffered turn waits.
                var reservedTurn = _turnTrace.ReserveTurn(utterance, sttMs);
                // Each entry in this queue pairs with one utterance the gate buffered;
                // PumpNextQueuedTurn dequeues both together, so they must stay in the same order
                // and count.
                _queuedTurns.Enqueue(reservedTurn);
                Debug.Log(DevLoopTags.Message("[parse]", $"queued \"{utterance}\" ({reservedTurn.Id})"));
                if (_gate.ShouldAnnounceStandby)
                {
                    // One assistant announcement per turn, on the transcript
                    // path.
                    SpeakAs(_roster.Default.Item2, _strings.StandBy);
                }
            }
            return Task.CompletedTask; // ignored while busy
        }

        /// <summary>
        /// Stand a recommendation on the table: a command plan the owner may
        /// later consent to execute. <paramref name="summary"/> is the one
        /// sentence the GUI puts on offer — built by the seam from EXECUTED
        /// verb reports, stated in world terms, phrased as a possibility: it
        /// is what the executor tells the captain, never spoken aloud.
        /// <paramref name="provenance"/> names what TERMS this stands in
        /// (e.g. "query:sensors.contacts", "conversation").
        /// <para>
        /// The slot clears only by executing under it, superseding execution,
        /// or scope expiry — never by a time window. A present plan is never
        /// silently replaced: while it stands, a new proposal is declined
        /// UNSPOKEN and the executor keeps its held line.
        /// </para>
        /// </summary>
        public void ProposeRecommendation(List<ParsedCommand> plan, string summary, string provenance)
        {
            if (plan == null || plan.Count == 0 || string.IsNullOrWhiteSpace(summary)) return;
            // A standing plan is never replaced by a different proposal; a proposal whose summary
            // matches the standing one (ignoring case) is also left as it is, so the original id
            // and revision survive.
            if (Recommendation.HasPlan &&
                !string.Equals(Recommendation.Summary, summary, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The plan is cloned so later edits by the caller to its list cannot change what the
            // owner agreed to.
            if (!Recommendation.HasPlan) Recommendation.Set(CloneCommands(plan), summary, provenance);
        }

        /// <summary>
        /// Introduce an utterance that did not come from this engine's STT or parser.
        ///
        /// The seam's drain ticks and agentic proposals go through this so they
        /// are voiced on the same assistant line, logged with `VoiceLine`.
        /// </summary>
        public void SpeakAs(string speakerId, string line, VoiceEngine.Speech.Delivery delivery = VoiceEngine.Speech.Delivery.Urgent)
            => VoiceLine(speakerId, line, null, delivery);

        // --- meta commands / files ---------------------------------------

        public void RegisterMetaCommand(string name, Action<string[]> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A meta-command name is required.", nameof(name));
            // Names are stored with a leading "!", so "state" and "!state" register the same
            // command, and a later registration replaces or conflicts with an earlier one
            // depending on BangCommands.
            string normalized = name.StartsWith("!", StringComparison.Ordinal) ? name : "!" + name;
            // Args stay split for handlers that don't opt into the new contract
            // — see BangCommands.Register.
            _bangCommands.Register(normalized, line => handler(SplitArguments(line)));
        }

        /// <summary>Run `!`-prefixed text as a meta command (for devtools).</summary>
        public bool TryMetaCommand(string line) => _bangCommands.Dispatch(line);

        public void AttachCommandFile(LineFileChannel channel) => _commandFile = channel;

        public void PollCommandFile()
        {
            if (_commandFile == null) return;
            foreach (var line in _commandFile.Poll())
            {
                // A command-file line that is not a meta command runs as a normal turn; Observe
                // logs any fault because nothing awaits the task.
                if (!TryMetaCommand(line))
                    Observe(Submit(line, UtteranceSource.CommandFile), "command-file turn");
            }
        }

        /// <summary>
        /// Pump background work: the recommendation-scope check and the
        /// command-file poll. The scope hook is observed here so a
        /// recommendation is dropped within a tick of its subject moving
        /// away — regardless of whether any new utterance ever arrives to
        /// trigger the per-Submit check.
        /// </summary>
        public void Tick()
        {
            ExpireRecommendationIfOutOfScope();
            PollCommandFile();
        }

        public void Shutdown()
        {
            _stt.Cancel();
            ((_speech as IVoiceBargeIn))?.PlayerFinishedSpeaking();
        }

        // --- the turn -----------------------------------------------------

        private async Task RunTurn(string utterance, UtteranceSource source, double sttMs, VoiceTurnTrace.Turn reserved)
        {
            VoiceTurnTrace.Turn turn = null;
            string commandsLabel = "none";
            bool responseMarked = false;
            // This flag belongs to the engine, not the turn; it is reset at the start of every
            // turn so LogTurnSummary labels the parser correctly for the turn that is running.
            _parseSkipped = false;
            try
            {
                turn = reserved == null ? _turnTrace.BeginTurn(utterance, sttMs) : _turnTrace.BeginTurn(reserved);
                // The recommendation is captured before the parse awaits, so a confirmation
                // approves only the plan the player could see when speaking; if a newer plan takes
                // its place meanwhile, TryTake fails against this id and revision.
                long visibleRevision = Recommendation.Revision;
                bool hadVisible = Recommendation.HasPlan;
                string visibleId = Recommendation.Id;
                string visibleSummary = Recommendation.Summary;

                if (source == UtteranceSource.CommandFile)
                {
                    Debug.Log(DevLoopTags.Message("[cmd-file]", $"\"{utterance}\""));
                    Console.SubmitVoice(utterance, _transcriptTimeSeconds());
                }
                // Observer of the engine's actual pipeline, fired BEFORE the
                // slow parse whose tail may be superseded by a newer turn.
                _hooks.OnPlayerCommand?.Invoke();

                var available = _verbs.NamesFor(_capabilities);
                List<ParsedCommand> commands;

                // A bare confirmation such as "yes" skips the model completely, but only when the
                // execute verb is registered; without it, the utterance goes through normal
                // parsing.
                if (_confirmationPolicy.IsBareConfirmation(utterance) &&
                    _verbs.TryGet("execute_standing_recommendation", out _))
                {
                    commands = new List<ParsedCommand> { ParsedCommand.Create("execute_standing_recommendation") };
                    commandsLabel = "execute_standing_recommendation";
                    _parseSkipped = true;
                    _turnTrace.MarkSkipped(turn, VoiceTurnTrace.Stage.Parse);
                }
                else
                {
                    // The parser sees the standing plan only if one was visible at turn start, so
                    // a follow-up like "do it" can be resolved against it.
                    var context = WithStandingRecommendation(_world.WorldContext(), hadVisible ? visibleSummary : null);
                    var dialogueHistory = Console.RecentHistory(_dialogueHistoryLines, utterance);
                    commands = await ParseWithFallback(utterance, context, dialogueHistory, available);
                    _turnTrace.Mark(turn, VoiceTurnTrace.Stage.Parse);
                    commandsLabel = CommandsLabel(commands);
                }

                // The interceptor seam: a bare player "no" has no matching
                // verb, so the parser emits nothing. Interceptors see the raw
                // utterance after the parser and before dispatch; the first
                // that claims the turn decides it.
                foreach (var interceptor in _interceptors)
                {
                    TurnResolution intercepted;
                    // Interceptors may rewrite the command list through ref; the first one that
                    // claims the turn ends it, and the interceptors after it are never asked.
                    if (interceptor != null && interceptor.TryIntercept(utterance, available, ref commands, out intercepted))
                    {
                        commandsLabel = string.IsNullOrWhiteSpace(intercepted?.Label) ? "intercepted" : intercepted.Label;
                        _hooks.OnValidTurn?.Invoke();
                        CompleteResponse(turn, commandsLabel, intercepted?.Speaker ?? _roster.Default.Item2, intercepted?.Line ?? _strings.SayAgain, ref responseMarked);
                        return;
                    }
                }

                // An empty parse counts as "not understood" and does not fire OnValidTurn.
                if (commands == null || commands.Count == 0)
                {
                    // Empty parse = NOT FOUND, not goodwill.
                    CompleteResponse(turn, commandsLabel, _roster.Default.Item2, _strings.SayAgain, ref responseMarked);
                    return;
                }
                _hooks.OnValidTurn?.Invoke();

                // The special verbs are checked in a fixed order: clarify, then propose_plan, then
                // converse, then execute. When one turn holds several, the earliest in that order
                // wins and the rest of the batch is ignored.
                if (commands.Any(command => command.Name == "clarify"))
                {
                    // Rejected turns leave NO effect: say the question and stop.
                    var clarify = commands.First(command => command.Name == "clarify");
                    commandsLabel = "clarify";
                    // When the question is missing, the cast gives null and the player hears
                    // SayAgain instead.
                    CompleteResponse(turn, commandsLabel, _roster.Default.Item2, (string)clarify.Args["question"] ?? _strings.SayAgain, ref responseMarked);
                    return;
                }

                if (commands.Any(command => command.Name == "propose_plan"))
                {
                    // The executor's answer when a captain request spans more
                    // than one verb: a plan framed as a possibility.
                    commandsLabel = "propose_plan";
                    var proposal = commands.First(command => command.Name == "propose_plan");
                    if (!TryValidatePlan(proposal, out var plan, out string summary))
                    {
                        // A malformed plan executes NOTHING and leaves no
                        // standing recommendation.
                        CompleteResponse(turn, commandsLabel, _roster.Default.Item2, _strings.PlanRejected, ref responseMarked);
                        return;
                    }
                    // A plan proposed by the player goes straight into the slot and replaces any
                    // standing one, unlike ProposeRecommendation. Its provenance names the turn,
                    // for example "player:" plus the turn id.
                    Recommendation.Set(plan, summary, "player:" + turn.Id);
                    CompleteResponse(turn, commandsLabel, _roster.Default.Item2, summary, ref responseMarked);
                    return;
                }

                if (commands.Any(command => command.Name == "converse"))
                {
                    // Explicit radio convention chosen by the model: dispatch
                    // nothing and let the character answer. Answering is not
                    // configuring anything, so an existing standing
                    // recommendation survives untouched.
                    commandsLabel = "converse";
                    var converse = commands.First(command => command.Name == "converse");
                    _hooks.OnCapabilityUsed?.Invoke(converse.Name);
                    var responder = _roster.Default;
                    // With no voice on the default roster entry, the reply stays null and falls
                    // back to the roster's canned acknowledgement below.
                    string reply = responder.Item1 == null ? null : await responder.Item1.RespondAsync(utterance, BuildSituation(converse.ToString(), null, utterance));
                    if (_hooks.ConstrainGeneratedDialogue != null)
                        reply = _hooks.ConstrainGeneratedDialogue(reply, utterance, Recommendation.Summary);
                    if (string.IsNullOrWhiteSpace(reply))
                        reply = _roster.Acknowledge(new[] { converse });
                    CompleteResponse(turn, commandsLabel, responder.Item2, reply, ref responseMarked);
                    return;
                }

                if (commands.Any(command => command.Name == "execute_standing_recommendation"))
                {
                    // Executing under a standing recommendation: TryTake hands
                    // the plan over atomically, and its verbs run through
                    // DispatchAndRespond like any other command.
                    commandsLabel = "execute_standing_recommendation";
                    // Uses the state seen at turn start, so a plan that appeared during the parse
                    // cannot be run by a confirmation given before it existed.
                    if (!hadVisible)
                    {
                        CompleteResponse(turn, commandsLabel, _roster.Default.Item2, _strings.NothingStanding, ref responseMarked);
                        return;
                    }
                    // A failed take means the plan expired, was superseded or was replaced after
                    // the player heard it; in that case nothing runs and the player is told it
                    // changed.
                    if (!Recommendation.TryTake(visibleId, visibleRevision, out var consented) || consented == null || consented.Count == 0)
                    {
                        CompleteResponse(turn, commandsLabel, _roster.Default.Item2, _strings.RecommendationChanged, ref responseMarked);
                        return;
                    }
                    responseMarked = await DispatchAndRespond(turn, commandsLabel, utterance, consented);
                    return;
                }

                responseMarked = await DispatchAndRespond(turn, commandsLabel, utterance, commands);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Debug.LogError(DevLoopTags.Message("[parse]", ex.ToString()));
                // An exception thrown after the response was already voiced is only logged, so the
                // player never hears both a reply and "transmission lost" for one turn.
                if (!responseMarked)
                {
                    if (turn != null)
                        CompleteResponse(turn, commandsLabel, _roster.Default.Item2, _strings.TransmissionLost, ref responseMarked);
                    else
                        SpeakAs(_roster.Default.Item2, _strings.TransmissionLost);
                }
            }
            finally
            {
                // Every exit path that did real work logs a canonical summary,
                // including the model-skip and early-response returns.
                LastCommandsLabel = commandsLabel;
                // A turn is summarised exactly once: CompleteResponse and DispatchAndRespond mark
                // responseMarked when they have already logged it.
                if (turn != null && !responseMarked)
                    LogTurnSummary(turn, commandsLabel);
                // The gate is released and the queue drained in finally, so a turn that faults
                // still frees the next one instead of blocking input for good.
                _gate.Complete();
                PumpNextQueuedTurn();
            }
        }

        // --- verb dispatch -------------------------------------------------

        /// <summary>Dispatches a turn's verbs through the owner and voices it.
        /// Returns true when the turn's response was marked complete (and its
        /// Turn summary logged) here.</summary>
        private async Task<bool> DispatchAndRespond(VoiceTurnTrace.Turn turn, string commandsLabel, string utterance, List<ParsedCommand> commands)
        {
            string oldStanding = Recommendation.Summary; // for the supersede note
            string standingReport = null;
            bool executed = false;
            ParsedCommand generatedFirst = null;
            string generationReport = null;
            var deterministicAcks = new List<ParsedCommand>();
            var runningAcks = new List<ParsedCommand>();
            var deferred = new List<ParsedCommand>();
            ParsedCommand runningFirst = null;
            string runningReport = null;
            foreach (var command in commands)
            {
                // Commands with no registered verb are skipped without a report; they still count
                // toward the turn label and the flat acknowledgement below.
                if (!_verbs.TryGet(command.Name, out var verb)) continue; // injected tools were vetted upstream
                var result = _dispatcher.Dispatch(command) ?? new DispatchResult();
                Debug.Log(DevLoopTags.Message("[dispatch]", $"{command} executed={result.Executed}" + (result.Deferred ? "; deferred" : string.Empty)));
                if (result.Deferred)
                {
                    _hooks.OnCapabilityUsed?.Invoke(command.Name);
                    deferred.Add(command);
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(result.Report)) standingReport = result.Report;
                // Every non-deferred tool query counts for host observability.
                _hooks.OnCapabilityUsed?.Invoke(command.Name);
                if (verb.Lane == VerbLane.GeneratedFirstQuery && generatedFirst == null)
                {
                    generatedFirst = command;
                    generationReport = result.Report;
                }
                else if (verb.Lane == VerbLane.Action)
                {
                    // Deterministic verbs fall into three groups: executed ones are acknowledged
                    // together; those not executed and with no report are treated as still running
                    // and get a batch acknowledgement; among those not executed but with a report,
                    // only the first is voiced, using its report.
                    if (result.Executed) deterministicAcks.Add(command);
                    else if (string.IsNullOrWhiteSpace(result.Report)) runningAcks.Add(command);
                    else if (runningFirst == null) { runningFirst = command; runningReport = result.Report; }
                }
                // Only an executed deterministic verb counts as execution for the supersede rule;
                // queries and deferred verbs leave a standing plan untouched.
                if (verb.Lane == VerbLane.Action && result.Executed) executed = true;
            }
            _turnTrace.Mark(turn, VoiceTurnTrace.Stage.Dispatch);

            // Executing under the standing recommendation clears it — every
            // OTHER executing turn is a supersede, noted in the
            // generated situation.
            string supersede = null;
            // This runs for execute_standing_recommendation too, but TryTake has already emptied
            // the slot by then, so no supersede note is added.
            if (Recommendation.SupersedeIfExecuted(executed))
            {
                Debug.Log(DevLoopTags.Message("[dispatch]", $"pending plan superseded: {oldStanding}"));
                supersede = string.Format(CultureInfo.InvariantCulture, _strings.SupersedeNote, oldStanding);
            }

            if (deterministicAcks.Count > 0)
            {
                var command = deterministicAcks[0];
                var responder = ResolveResponder(command);
                string ack = _roster.Acknowledge(deterministicAcks);
                var delivery = DeliveryFor(deterministicAcks);
                VoiceLine(responder.Item2, ack, turn.Id, delivery);
            }
            if (runningFirst != null)
            {
                var responder = ResolveResponder(runningFirst);
                VoiceLine(responder.Item2, runningReport, turn.Id, VoiceEngine.Speech.Delivery.Urgent);
            }
            if (runningAcks.Count > 0)
            {
                var command = runningAcks[0];
                var responder = ResolveResponder(command);
                string ack = _roster.Acknowledge(runningAcks);
                var delivery = DeliveryFor(runningAcks);
                VoiceLine(responder.Item2, ack, turn.Id, delivery);
            }
            if (generatedFirst != null)
            {
                var responder = ResolveResponder(generatedFirst);
                _verbs.TryGet(generatedFirst.Name, out var generatedVerb);
                // A verb may use its dispatch report as the spoken reply; that text comes from the
                // game itself, so it bypasses ConstrainGeneratedDialogue.
                bool usesDispatchReport = generatedVerb != null && generatedVerb.UseDispatchReportAsResponse && !string.IsNullOrWhiteSpace(generationReport);
                string reply = usesDispatchReport
                    ? generationReport
                    : (responder.Item1 == null
                        ? null
                        : await responder.Item1.RespondAsync(utterance, BuildSituation(string.Join("; ", commands), standingReport, utterance, supersede)));
                if (!usesDispatchReport && _hooks.ConstrainGeneratedDialogue != null)
                    reply = _hooks.ConstrainGeneratedDialogue(reply, utterance, Recommendation.Summary);
                if (string.IsNullOrWhiteSpace(reply)) reply = _roster.Acknowledge(new[] { generatedFirst });
                bool returned = false;
                CompleteResponse(turn, commandsLabel, responder.Item2, reply, ref returned);
                return returned;
            }

            // Running, deferred or reported-only batches have already voiced what they have, or
            // will report later, so the turn closes without an extra line.
            if (deterministicAcks.Count == 0 && (runningFirst != null || runningAcks.Count > 0 || deferred.Count > 0))
            {
                _turnTrace.Mark(turn, VoiceTurnTrace.Stage.Response);
                LogTurnSummary(turn, commandsLabel);
                return true;
            }

            // The first acknowledgement-bearing verb names this utterance's
            // responder. With no acknowledgement, the default speaker gives
            // one flat acknowledgement of the whole batch.
            var outcome = deterministicAcks.FirstOrDefault();
            // When nothing was executed or acknowledged, for example when every verb was unknown,
            // the default speaker acknowledges the whole command list.
            if (outcome == null)
            {
                bool returned = false;
                CompleteResponse(turn, commandsLabel, _roster.Default.Item2, _roster.Acknowledge(commands), ref returned);
                return returned;
            }
            var speaker = ResolveResponder(outcome);
            // Ship a color request: the responding character writes its own
            // short reply; a null/blank response is the speak-nothing
            // contract — STAY SILENT. The catalog ack above
            // already voiced the normative acknowledgement, so nothing
            // canned is substituted.
            string catalogAck = _roster.Acknowledge(deterministicAcks);
            // The colour reply is given the catalog ack as a third argument so the character can
            // build on it rather than restate it.
            string response = (_hooks.SuppressGeneratedActionColor?.Invoke() ?? false) || speaker.Item1 == null
                ? null
                : await speaker.Item1.RespondAsync(utterance, BuildSituation(string.Join("; ", commands), standingReport, utterance, supersede), catalogAck);

            // The response is marked done before the colour line is voiced, so the turn's timing
            // covers the dispatch and acknowledgement, not the optional flavour line.
            _turnTrace.Mark(turn, VoiceTurnTrace.Stage.Response);
            LogTurnSummary(turn, commandsLabel);
            bool final = true;
            // A suppressed dispatch reply leaves the existing normative ack
            // intact.
            if (!FollowUpSuppression.IsSuppressed(response, _nothingSentinel) && !string.IsNullOrWhiteSpace(response))
                VoiceLine(speaker.Item2, response, turn.Id, VoiceEngine.Speech.Delivery.Urgent);
            return final;
        }

        private async Task<List<ParsedCommand>> ParseWithFallback(string utterance, string context, IReadOnlyList<string> history, IReadOnlyCollection<string> available)
        {
            try
            {
                // This is recorded before the await so the turn summary names the parser that
                // actually answered, even when the fallback takes over.
                _lastParserUsed = _parser;
                return await _parser.ParseAsync(utterance, context, history, available);
            }
            catch (Exception ex) when (_fallbackParser != null)
            {
                Debug.LogWarning(DevLoopTags.Message("[parse]", $"primary parser failed ({OneLine(ex.Message)}); trying configured fallback"));
                _lastParserUsed = _fallbackParser;
                return await _fallbackParser.ParseAsync(utterance, context, history, available);
            }
            finally
            {
                // The completion time is stamped even on failure, so the idle timer restarts after
                // any attempt.
                _lastParseCompletedSeconds = _transcriptTimeSeconds();
                _hasParseCompleted = true;
            }
        }

        private void RewarmIdleParsersIfNeeded()
        {
            // Re-warming happens only once a parse has run and the rewarm option is positive; zero
            // or a negative value turns it off.
            if (!_hasParseCompleted || _parserIdleRewarmSeconds <= 0d) return;
            // Example: with rewarm at 300 s and the last parse at t=100, a press at t=401
            // re-warms, while a press at t=400 does not.
            if (_transcriptTimeSeconds() - _lastParseCompletedSeconds <= _parserIdleRewarmSeconds) return;
            Warmup(_parser);
            Warmup(_fallbackParser);
        }

        private static void Warmup(ICommandParser parser)
        {
            try { (parser as IWarmableParser)?.Warmup(); }
            catch (Exception ex) { Debug.LogWarning(DevLoopTags.Message("[parse]", $"parser warmup failed (non-fatal): {OneLine(ex.Message)}")); }
        }

        /// <summary>Validate a propose_plan proposal's steps against the closed
        /// plan-action verb set — nothing outside it may enter a proposal.</summary>
        private bool TryValidatePlan(ParsedCommand proposal, out List<ParsedCommand> plan, out string summary)
        {
            plan = new List<ParsedCommand>();
            // A summary or tool that is not a string makes the cast throw; RunTurn catches that
            // and the turn ends with "transmission lost".
            summary = (string)proposal.Args["summary"];
            var steps = proposal.Args["steps"] as JArray;
            if (string.IsNullOrWhiteSpace(summary) || steps == null || steps.Count == 0) return false;
            var allowed = new HashSet<string>(_verbs.PlanActionVerbs, StringComparer.Ordinal);
            foreach (var step in steps)
            {
                if (!(step is JObject obj)) return false;
                string tool = (string)obj["tool"];
                var input = obj["input"] as JObject;
                // A single step that is disallowed or has no input rejects the whole plan; a
                // partial plan is never stood up.
                if (!allowed.Contains(tool) || input == null) return false;
                plan.Add(ParsedCommand.Create(tool, input));
            }
            summary = summary.Trim();
            return true;
        }

        // --- acknowledgement delivery ----------------------------------------

        /// <summary>The delivery for a dispatch batch's flat acknowledgement:
        /// a batch containing any lower-urgency acknowledgement takes that
        /// delivery, else Urgent.</summary>
        private Delivery DeliveryFor(IEnumerable<ParsedCommand> commands)
        {
            var delivery = Delivery.Urgent;
            foreach (var command in commands)
            {
                if (!_verbs.TryGet(command.Name, out var verb)) continue;
                // Normal is the lowest urgency and ends the scan at once.
                if (verb.AckDelivery == Delivery.Normal) return Delivery.Normal;
            }
            return delivery;
        }

        // --- response placement ---------------------------------------------

        /// <summary>Marks the turn's response done, then places the line.
        /// This is the response-completion predicate: "did the turn produce
        /// its bounded response". Marking first keeps the path single-fire.</summary>
        private void CompleteResponse(VoiceTurnTrace.Turn turn, string commandsLabel, string speaker, string line, ref bool responseMarked)
        {
            // The turn is marked before the line is voiced, so a speech sink that throws still
            // leaves the turn logged once, and the catch block does not speak a second time.
            _turnTrace.Mark(turn, VoiceTurnTrace.Stage.Response);
            LogTurnSummary(turn, commandsLabel);
            responseMarked = true;
            VoiceLine(speaker, line, turn.Id);
        }

        private void VoiceLine(string speaker, string line, string turnId, VoiceEngine.Speech.Delivery delivery = VoiceEngine.Speech.Delivery.Urgent)
        {
            // Empty lines STOP here: no console entry, no hook, and no Speak.
            if (string.IsNullOrWhiteSpace(line)) return;
            Debug.Log(DevLoopTags.Message(DevLoopTags.CharacterCue(speaker), line));
            LatestSpeaker = speaker;
            LatestResult = line;
            Console.Add(speaker, line, _transcriptTimeSeconds());
            _hooks.OnVoiceLine?.Invoke(speaker, line);
            // Lines made only of punctuation, such as "...", are shown and logged but not sent to
            // speech.
            if (HasSpeakableText(line)) _speech.SpeakAs(speaker, line, turnId, delivery);
        }

        private void LogTurnSummary(VoiceTurnTrace.Turn turn, string commandsLabel)
        {
            var observedParser = _lastParserUsed ?? _parser;
            // The deterministic confirmation path never invokes a model: it
            // logs as a distinct parser class with no model name and no usage.
            string parserName = _parseSkipped ? "deterministic" : observedParser.GetType().Name;
            string modelName = _parseSkipped ? "parse-skipped" : observedParser.Model;
            var usage = _parseSkipped ? null : observedParser.LastUsage;
            string summary = _turnTrace.Summary(
                turn,
                parserName,
                modelName,
                commandsLabel,
                usage);
            // Avoid double-prefixing "[turn]" when formatting for caller/host use.
            int closing = summary.IndexOf(']');
            string body = DevLoopTags.Message(DevLoopTags.Turn(turn.Id), closing >= 0 ? summary.Substring(closing + 1).TrimStart() : summary);
            Debug.Log(body);
            // Domain observer of the canonical summary — read-only.
            _hooks.OnTrace?.Invoke(body);
        }

        // --- derived state & context ---------------------------------------

        private string WithStandingRecommendation(string context, string summary)
        {
            if (string.IsNullOrWhiteSpace(summary)) return context;
            string plan = string.Format(CultureInfo.InvariantCulture, _strings.StandingRecommendationPreamble, _strings.ConfirmationUtterance, summary.Trim());
            if (!string.IsNullOrEmpty(context)) return $"{context.TrimEnd()}\n{plan}";
            return plan;
        }

        private string BuildSituation(string executing, string report, string utterance, string note = null)
        {
            string situation = $"Executing: {executing}";
            if (!string.IsNullOrWhiteSpace(report)) situation += $"\nStatus: {report}";
            if (!string.IsNullOrWhiteSpace(note)) situation += $"\n{note}";
            string context = _world.WorldContext();
            if (!string.IsNullOrWhiteSpace(context)) situation += $"\n{context.Trim()}";
            // A character's situation sees the current standing recommendation
            // too — a generated reply can answer under one.
            situation = WithStandingRecommendation(situation, Recommendation.Summary);
            var recentHistory = Console.RecentHistory(_dialogueHistoryLines, utterance);
            if (recentHistory.Count > 0)
                situation += "\nRECENT DIALOGUE (already spoken aloud; context only, not new orders — stay consistent with it and never repeat a line or fact you already said):\n" + string.Join("\n", recentHistory);
            return situation;
        }

        /// <summary>Route generated dialogue to the roster's responder for the
        /// command, else the verb's declared responder (`ResponderHint`), else
        /// the default.</summary>
        private (VoiceEngine.Speech.ICharacterVoice, string) ResolveResponder(ParsedCommand command)
        {
            var responder = _roster.ResponderFor(command);
            // A roster result counts as found when it has either a voice or a speaker id.
            if (responder.Item1 != null || !string.IsNullOrWhiteSpace(responder.Item2)) return responder;
            if (_verbs.TryGet(command?.Name, out var verb) && !string.IsNullOrWhiteSpace(verb.ResponderHint))
            {
                responder = _roster.ForSpeakerId(verb.ResponderHint);
                if (responder.Item1 != null || !string.IsNullOrWhiteSpace(responder.Item2)) return responder;
            }
            return _roster.Default;
        }

        /// <summary>Engine-detected recommendation expiry: asks the seam
        /// whether the plan still bears on what the shell is foregrounded on;
        /// when it does not, the recommendation is expired and logged.</summary>
        private void ExpireRecommendationIfOutOfScope()
        {
            // With no scope hook, recommendations never expire on their own.
            if (!Recommendation.HasPlan || _hooks.RecommendationStillInScope == null) return;
            // Provenance crosses the seam as WHAT the recommendation stands
            // in: the seam judges scope from what terms the plan's
            // steps NAME.
            if (_hooks.RecommendationStillInScope(Recommendation.Provenance)) return;
            Recommendation.Expire();
            Debug.Log(DevLoopTags.Message("[scenario]", "standing recommendation expired"));
        }

        // --- turn queue (drained after each turn) ----------------------

        private void PumpNextQueuedTurn()
        {
            // The gate and _queuedTurns are dequeued in lockstep; RunTurn is started here and not
            // awaited, and Observe logs any fault.
            if (!_gate.TryDequeue(out var next)) return;
            var nextTurn = _queuedTurns.Dequeue();
            var startProcessing = RunTurn(next, _gate.LastDequeuedSource, 0, nextTurn);
            Observe(startProcessing, "queued turn");
        }

        // --- built-in `!` meta commands -------------------------------------

        private void RegisterBuiltIns()
        {
            RegisterMetaCommand("!state", _ => {
                string report = _hooks.StateReport?.Invoke() ?? _world.WorldContext() ?? "";
                Debug.Log(DevLoopTags.Message("[state]", "\n" + report));
            });
            RegisterMetaCommand("!screenshot", _ => {
                if (_hooks.CaptureScreenshot != null) { _hooks.CaptureScreenshot(); }
                else
                {
                    // Domain-neutral file path under the project's Logs dir;
                    // consumers with their own capture convention hook
                    // CaptureScreenshot instead.
                    string dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Logs"));
                    Directory.CreateDirectory(dir);
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "screenshot.png"));
                }
                Debug.Log(DevLoopTags.Message("[cmd-file]", "screenshot requested"));
            });
            RegisterMetaCommand("!tts", args => {
                string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "on";
                if (mode == "interrupt")
                {
                    ((_speech as ISpeechModeControl))?.Interrupt();
                    Debug.Log(DevLoopTags.Message("[tts]", "mode=interrupt"));
                    return;
                }
                try
                {
                    string applied = (_speech as ISpeechModeControl)?.SetMode(mode) ?? mode;
                    Debug.Log(DevLoopTags.Message("[tts]", $"mode={applied}"));
                }
                catch (ArgumentException ex) { Debug.LogWarning(DevLoopTags.Message("[tts]", ex.Message)); }
            });
            RegisterMetaCommand("!listen", args => {
                string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "on";
                // Any mode other than "off", including unknown words, turns simulated listening
                // on.
                _simulatedListening = mode != "off";
                // A level that does not parse leaves the previous level in place; values are
                // clamped, so "!listen on 3" gives 1.00.
                if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float level))
                    _simulatedLevel = Mathf.Clamp01(level);
                Debug.Log(DevLoopTags.Message(DevLoopTags.Named("listen"), _simulatedListening ? $"sim=on level={_simulatedLevel:0.00}" : "sim=off"));
            });
        }

        // --- small helpers ---------------------------------------------------

        private static string[] SplitArguments(string line)
        {
            string[] parts = line.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            // The first token is the command name itself and is dropped; "!tts  off" gives
            // ["off"].
            return parts.Length > 1 ? parts.Skip(1).ToArray() : Array.Empty<string>();
        }

        private static string CommandsLabel(IReadOnlyList<ParsedCommand> commands) =>
            commands?.Count > 0 == true ? string.Join("+", commands.Select(command => command.Name)) : "none";

        private static List<ParsedCommand> CloneCommands(IEnumerable<ParsedCommand> commands) =>
            commands.Select(command => ParsedCommand.Create(command.Name, command.Args)).ToList();

        private static bool HasSpeakableText(string line) =>
            line.Any(char.IsLetterOrDigit);

        /// <summary>
        /// async void is used so callers can fire and forget; the try block keeps a faulted task
        /// from escalating as an unobserved exception.
        /// </summary>
        private static async void Observe(Task task, string operation)
        {
            try { await task; }
            catch (Exception ex) { Debug.LogError(DevLoopTags.Message("[parse]", $"{operation} faulted: {ex}")); }
        }

        private static string OneLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";
            value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Messages longer than 180 characters are cut to 180, followed by an ellipsis.
            return value.Length <= 180 ? value : value.Substring(0, 180) + "…";
        }
    }
}
