/*
 * Builds and holds the parser's closed verb catalog as Newtonsoft JSON tool definitions.
 * SchemaBuilder produces tool objects and property schemas. The VerbRegistry constructor registers
 * the reserved verbs through RegisterReserved, which calls SchemaBuilder.Tool and then Register.
 * Register checks the input_schema shape and stores a deep-cloned VerbDefinition in an ordinal
 * dictionary, with a separate list that keeps registration order. ToolDefinitions rebuilds fresh
 * tool JSON on each call and fills propose_plan's step enum with the action verbs registered at
 * that moment, while NamesFor picks the names one request offers. DispatchResult carries a
 * dispatcher's outcome back to the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VoiceEngine.Speech;

namespace VoiceEngine.Commands
{
    /// <summary>
    /// Builds a well-formed Anthropic tool definition programmatically. Returning a JObject (not a
    /// string) keeps <see cref="VerbRegistry"/> immune to JSON string-escaping breakage.
    /// </summary>
    public static class SchemaBuilder
    {
        /// <summary>
        /// Null props become an empty object and null required becomes an empty array. Props are
        /// deep-cloned, so later edits to the caller's object never reach the returned tool.
        /// </summary>
        public static JObject Tool(
            string name,
            string description,
            JObject props,
            IEnumerable<string> required,
            bool strict = true)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A tool name is required.", nameof(name));
            }
            // The input_schema built here is exactly the shape ValidateCanonicalInputSchema
            // accepts: type "object", properties, a required array and additionalProperties false.
            // That lets RegisterReserved hand it straight to Register.
            return new JObject
            {
                ["name"] = name,
                ["description"] = description ?? "",
                ["strict"] = strict,
                ["input_schema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = props?.DeepClone() ?? new JObject(),
                    ["required"] = new JArray(required ?? Array.Empty<string>()),
                    ["additionalProperties"] = false,
                },
            };
        }

        public static JObject Str(string description) =>
            new JObject { ["type"] = "string", ["description"] = description ?? "" };

        public static JObject Number(string description) =>
            new JObject { ["type"] = "number", ["description"] = description ?? "" };

        /// <summary>
        /// A null values sequence throws, but an empty one yields an empty enum array.
        /// BuildPlanProperties relies on this at construction time.
        /// </summary>
        public static JObject Enum(string description, IEnumerable<string> values) =>
            new JObject
            {
                ["type"] = "string",
                ["description"] = description ?? "",
                ["enum"] = new JArray(values ?? throw new ArgumentNullException(nameof(values))),
            };

        public static JObject ArrayOfStrings(string description) =>
            new JObject
            {
                ["type"] = "array",
                ["description"] = description ?? "",
                ["items"] = new JObject { ["type"] = "string" },
            };
    }

    public sealed class VerbDefinition
    {
        public string Name;
        public string Description;
        /// <summary>The canonical input schema of the verb's tool definition.</summary>
        public JObject InputSchema;
        public VerbLane Lane;
        /// <summary>Optional one-line hint for this verb's responder.</summary>
        public string ResponderHint;
        /// <summary>Delivery lane for the verb's inline ack line.</summary>
        public Delivery AckDelivery;
        /// <summary>When true the dispatcher's action report replaces the verb's ack line
        /// entirely. False co-emits report + ack, in that order.</summary>
        public bool UseDispatchReportAsResponse;

        /// <summary>
        /// Only InputSchema needs a deep clone; the other fields are strings, enums or bools. A
        /// field added to this class must also be copied here, or Register and TryGet silently drop
        /// it.
        /// </summary>
        internal VerbDefinition Clone() => new VerbDefinition
        {
            Name = Name,
            Description = Description,
            InputSchema = (JObject)InputSchema?.DeepClone(),
            Lane = Lane,
            Strict = Strict,
            ResponderHint = ResponderHint,
            AckDelivery = AckDelivery,
            UseDispatchReportAsResponse = UseDispatchReportAsResponse,
        };

        /// <summary>
        /// Passed as the tool-level "strict" flag when ToolDefinitions rebuilds the tool.
        /// propose_plan registers with false.
        /// </summary>
        public bool Strict = true;
    }

    /// <summary>
    /// The dispatcher's return value. <see cref="Report"/> is the verified outcome to voice.
    /// <see cref="Executed"/> is true only when the action actually ran and the report describes
    /// a real outcome; false (or empty report) when nothing executed, so an action that did not
    /// run is never narrated. <see cref="Deferred"/> means the dispatcher registered a completion
    /// and the response will be emitted later.
    /// </summary>
    public sealed class DispatchResult
    {
        public string Report;
        public bool Executed;
        public bool Deferred;

        public DispatchResult() { }

        public DispatchResult(string report, bool executed)
        {
            Report = report;
            Executed = executed;
        }

        /// <summary>
        /// Report stays null and Executed false, so a deferred result never counts as executed.
        /// </summary>
        public static DispatchResult Defer() => new DispatchResult { Deferred = true };
    }

    /// <summary>
    /// The parser's closed set of verbs. One instance holds the reserved meta verbs
    /// (clarify/converse/propose_plan/execute_standing_recommendation) and the registered
    /// action and control verbs.
    /// </summary>
    public sealed class VerbRegistry
    {
        /// <summary>
        /// Registry keys are compared ordinally, so these names are case-sensitive.
        /// </summary>
        public const string Clarify = "clarify";
        public const string Converse = "converse";
        public const string ProposePlan = "propose_plan";
        public const string ExecuteStandingRecommendation = "execute_standing_recommendation";

        /// <summary>
        /// Holds the two or four reserved names, depending on includeStandingPlanVerbs. NamesFor
        /// offers them whenever the filter supplies no always-on list of its own.
        /// </summary>
        private readonly string[] _alwaysOn;
        private readonly Dictionary<string, VerbDefinition> _definitions =
            new Dictionary<string, VerbDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps emission order stable; the dictionary alone has no reliable order.
        /// </summary>
        private readonly List<string> _registrationOrder = new List<string>();

        /// <summary>
        /// For each reserved name, a non-blank entry in reservedDescriptions replaces the built-in
        /// description. A blank or missing entry keeps the default.
        /// </summary>
        public VerbRegistry(
            IReadOnlyDictionary<string, string> reservedDescriptions = null,
            bool includeStandingPlanVerbs = true)
        {
            _alwaysOn = includeStandingPlanVerbs
                ? new[] { Clarify, Converse, ProposePlan, ExecuteStandingRecommendation }
                : new[] { Clarify, Converse };
            RegisterReserved(
                Clarify,
                Description(
                    reservedDescriptions,
                    Clarify,
                    "The utterance was intelligible but maps to no available tool or is missing a required detail. "
                    + "Ask one short, specific question naming what was understood and what is needed. Emit no tool for noise."),
                VerbLane.Control,
                new JObject { ["question"] = SchemaBuilder.Str("The exact short clarification line to say.") },
                new[] { "question" });
            RegisterReserved(
                Converse,
                Description(
                    reservedDescriptions,
                    Converse,
                    "The player is asking a question, seeking advice or an opinion, or speaking without ordering an action. "
                    + "Use when the utterance expects an answer rather than an action."),
                VerbLane.Dialogue,
                new JObject { ["topic"] = SchemaBuilder.Str("Brief restatement of what the player wants to know or is saying.") },
                new[] { "topic" });
            if (includeStandingPlanVerbs)
            {
                // The step tool enum starts empty because action verbs register after
                // construction. ToolDefinitions injects the current action list on every call.
                RegisterReserved(
                    ProposePlan,
                    Description(
                        reservedDescriptions,
                        ProposePlan,
                        "The player gave a multi-step or conditional plan that cannot run as immediate actions. "
                        + "Translate it into ordered concrete action steps and provide one short summary ending with the configured execution hook."),
                    VerbLane.Control,
                    BuildPlanProperties(Array.Empty<string>()),
                    new[] { "summary", "steps" },
                    strict: false);
                // Takes no arguments, so both properties and required are empty.
                RegisterReserved(
                    ExecuteStandingRecommendation,
                    Description(
                        reservedDescriptions,
                        ExecuteStandingRecommendation,
                        "The player gives an affirmative imperative or assent confirming the visible standing recommendation explicitly listed in the current situation. "
                        + "Never infer a recommendation from dialogue history."),
                    VerbLane.Control,
                    new JObject(),
                    Array.Empty<string>());
            }
        }

        /// <summary>Registered action verbs, in registration order — the valid tool enum for
        /// propose_plan steps.</summary>
        public IReadOnlyList<string> PlanActionVerbs =>
            _registrationOrder.Where(name => _definitions[name].Lane == VerbLane.Action).ToArray();

        /// <summary>
        /// A definition that fails any check throws before anything is changed. Registering an
        /// existing name replaces its definition and moves it to the end of the order.
        /// </summary>
        public void Register(VerbDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            if (string.IsNullOrWhiteSpace(definition.Name))
            {
                throw new ArgumentException("A verb name is required.", nameof(definition));
            }
            if (definition.InputSchema == null)
            {
                throw new ArgumentException(
                    "A verb input schema is required.",
                    nameof(definition));
            }
            ValidateCanonicalInputSchema(definition);
            // Removing the old entry first prevents a duplicate in the order list, which would
            // emit the tool twice. Example: registering A, then B, then A again gives the order B,
            // A.
            if (_definitions.ContainsKey(definition.Name))
            {
                _registrationOrder.Remove(definition.Name);
            }
            // Storing a clone means the caller's later edits to its VerbDefinition or schema do
            // not reach the registry.
            _definitions[definition.Name] = definition.Clone();
            _registrationOrder.Add(definition.Name);
        }

        public bool TryGet(string name, out VerbDefinition definition)
        {
            // A null name is looked up as the empty string. Register rejects blank names, so that
            // lookup always returns false.
            if (_definitions.TryGetValue(name ?? "", out var stored))
            {
                // Returns a copy, so changes the caller makes to it do not alter the stored
                // definition.
                definition = stored.Clone();
                return true;
            }
            definition = null;
            return false;
        }

        /// <summary>
        /// Returns a fresh catalog from the registrations' canonical provider schemas. Optional
        /// allowed-name filtering removes an unavailable verb without rewriting text.
        /// </summary>
        public JArray ToolDefinitions(IReadOnlyCollection<string> allowed = null)
        {
            // A null allowed collection means no filtering. An empty collection filters out every
            // tool.
            HashSet<string> allowedNames = allowed == null
                ? null
                : new HashSet<string>(allowed, StringComparer.Ordinal);
            var tools = new JArray();
            foreach (string name in _registrationOrder)
            {
                VerbDefinition definition = _definitions[name];
                if (allowedNames != null && !allowedNames.Contains(definition.Name))
                {
                    continue;
                }
                // The properties are cloned so the enum injection below never mutates the stored
                // schema.
                var properties = (JObject)definition.InputSchema["properties"].DeepClone();
                if (definition.Name == ProposePlan)
                {
                    // The null-conditional chain passes a re-registered propose_plan with a
                    // different shape through untouched. Example: with actions "move" and "scan"
                    // registered, the enum becomes ["move","scan"].
                    JToken toolProperty = properties["steps"]?["items"]?["properties"]?["tool"];
                    if (toolProperty != null)
                    {
                        toolProperty["enum"] = new JArray(PlanActionVerbs);
                    }
                }
                // The cast is safe because Register already checked that required is a JArray.
                var required = (JArray)definition.InputSchema["required"];
                tools.Add(SchemaBuilder.Tool(
                    definition.Name,
                    definition.Description,
                    properties,
                    required.Values<string>(),
                    strict: definition.Strict));
            }
            return tools;
        }

        /// <summary>
        /// Projects the filter's offer surface into a request slice in ascending registration
        /// order. The alwaysOn control verbs are always present for filters that implement
        /// <see cref="IControlVerbFilter"/>, without a filter-side copy that could drift.
        /// </summary>
        public IReadOnlyCollection<string> NamesFor(ICapabilityFilter filter)
        {
            var control = filter as IControlVerbFilter;
            // A filter that implements IControlVerbFilter replaces the registry's always-on list.
            // If that filter returns null, the registry's own list is used.
            var allowed = new HashSet<string>(
                (control?.AlwaysOnControlVerbs() ?? _alwaysOn) ?? Array.Empty<string>(),
                StringComparer.Ordinal);
            IReadOnlyCollection<string> available = filter?.AvailableVerbs()
                ?? Array.Empty<string>();
            foreach (string name in available)
            {
                // Names the registry does not know are ignored, so a filter cannot offer an
                // unregistered verb.
                if (_definitions.ContainsKey(name))
                {
                    allowed.Add(name);
                }
            }
            // The output follows registration order, not filter order. Example: with registration
            // order clarify, converse, move and a filter listing move then clarify, the result is
            // clarify, move.
            return _registrationOrder.Where(allowed.Contains).ToArray();
        }

        private static void ValidateCanonicalInputSchema(VerbDefinition definition)
        {
            JObject schema = definition.InputSchema;
            // additionalProperties must be present as the JSON boolean false. A missing value,
            // true, or a string "false" all fail the check.
            bool canonical = string.Equals((string)schema["type"], "object", StringComparison.Ordinal)
                && schema["properties"] is JObject
                && schema["required"] is JArray
                && schema["additionalProperties"] is JValue flag
                && flag.Type == JTokenType.Boolean
                && !(bool)schema["additionalProperties"];
            if (canonical)
            {
                return;
            }
            throw new ArgumentException(
                "Verb '" + definition.Name + "' InputSchema must be the canonical Anthropic input_schema object produced by SchemaBuilder.Tool(...)[\"input_schema\"] "
                + "(type=object, properties, required, additionalProperties=false); properties-only schema bags are not supported.",
                nameof(definition));
        }

        /// <summary>
        /// Only input_schema is kept from the built tool. Routing through Register gives reserved
        /// verbs the same validation and cloning as every other verb.
        /// </summary>
        private void RegisterReserved(
            string name,
            string description,
            VerbLane lane,
            JObject properties,
            IEnumerable<string> required,
            bool strict = true)
        {
            var schema = SchemaBuilder.Tool(name, description, properties, required, strict);
            Register(new VerbDefinition
            {
                Name = name,
                Description = description,
                Lane = lane,
                Strict = strict,
                InputSchema = (JObject)schema["input_schema"],
            });
        }

        /// <summary>
        /// A null dictionary, a missing key or a blank value all fall back to neutralDefault.
        /// </summary>
        private static string Description(
            IReadOnlyDictionary<string, string> descriptions,
            string key,
            string neutralDefault)
        {
            if (descriptions == null
                || !descriptions.TryGetValue(key, out string text)
                || string.IsNullOrWhiteSpace(text))
            {
                return neutralDefault;
            }
            return text;
        }

        private static JObject BuildPlanProperties(IEnumerable<string> actionNames)
        {
            // Each step must be an object with exactly a tool from the enum and an input object.
            // additionalProperties false rejects any other key.
            var step = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["tool"] = SchemaBuilder.Enum("The concrete action tool for this step.", actionNames),
                    ["input"] = new JObject { ["type"] = "object" },
                },
                ["required"] = new JArray("tool", "input"),
                ["additionalProperties"] = false,
            };
            return new JObject
            {
                ["summary"] = SchemaBuilder.Str(
                    "One short line summarizing the proposed plan and its execution hook."),
                // minItems 1 rejects an empty step list at the schema.
                ["steps"] = new JObject
                {
                    ["type"] = "array",
                    ["minItems"] = 1,
                    ["items"] = step,
                },
            };
        }
    }
}
