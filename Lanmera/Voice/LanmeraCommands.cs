/*
 * Builds the registries that tell the voice engine which tribe orders exist and what arguments
 * each one takes, as JSON input schemas with enum-limited values. A full registry and a
 * single-player registry are built once, when the type initializes. RegistryFor picks one of them
 * or builds a faction-scoped one, keeping only the last scoped result. Build registers the verbs
 * one after another, and Register turns each into a VerbDefinition whose schema comes from a
 * strict tool schema.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using IxdaNo;
using Lanmera.Networking;
using VoiceEngine.Commands;

namespace Lanmera.Voice {
    /// <summary>The tribe's command verbs and their input schemas.</summary>
    public static class LanmeraCommands {
        /// <summary>
        /// Verb names are the registry keys and the names matched in TribeRoster's acknowledgement
        /// table, so renaming one here breaks that readback unless both change together.
        /// </summary>
        public const string GoTo = "go_to";
        public const string Gather = "gather";
        public const string Hunt = "hunt";
        public const string Attack = "attack";
        public const string Scout = "scout";
        public const string BuildFire = "build_fire";
        public const string FollowMe = "follow_me";
        public const string Stop = "stop";
        public const string Report = "report";
        public const string Equip = "equip";

        /// <summary>
        /// Passed to each persona's line discipline in LanmeraSpeech as the term the tribe uses to
        /// address the player.
        /// </summary>
        public const string AddressTerm = "chief";

        /// <summary>The single-player literal verb surface: nine verbs, static enums.</summary>
        public static readonly string[] GameVerbs = {
            GoTo, Gather, Hunt, Attack, Scout, BuildFire, FollowMe, Stop, Report
        };

        public static readonly string[] Members = { "Lanmera", "Bork", "Mel", "Dut", "Grix", "tribe" };
        public static readonly string[] Places = { "camp", "blue-camp", "red-camp", "yellow-camp", "green-camp", "rival-camp", "ridge", "berry-grove", "stream", "tar-pit" };
        /// <summary>
        /// Directions is the four cardinal points followed by every Places entry, so scouting
        /// accepts anything go_to does plus compass points.
        /// </summary>
        public static readonly string[] Directions = { "north", "south", "east", "west", "camp", "blue-camp", "red-camp", "yellow-camp", "green-camp", "rival-camp", "ridge", "berry-grove", "stream", "tar-pit" };
        /// <summary>
        /// The single-player lists are the full lists without the four colored camps.
        /// </summary>
        public static readonly string[] SinglePlayerPlaces = { "camp", "rival-camp", "ridge", "berry-grove", "stream", "tar-pit" };
        public static readonly string[] SinglePlayerDirections = { "north", "south", "east", "west", "camp", "rival-camp", "ridge", "berry-grove", "stream", "tar-pit" };
        public static readonly string[] Resources = { "berries", "wood" };
        public static readonly string[] Prey = { "boar" };
        public static readonly string[] AttackTargets = { "rivals" };
        public static readonly string[] Items = { "club", "bare-hands" };

        /// <summary>
        /// Static initializers run in textual order, so every array Build reads (places,
        /// directions, Resources, Prey, AttackTargets) must be declared above these two fields, or
        /// Build would see null.
        /// </summary>
        static readonly VerbRegistry Value = Build(
            Places,
            Directions,
            includeAttack: true);
        static readonly VerbRegistry SinglePlayerValue = Build(
            SinglePlayerPlaces,
            SinglePlayerDirections,
            includeAttack: true);
        /// <summary>
        /// A one-entry cache: a new scope key replaces both the key and the registry, so switching
        /// between two faction sets rebuilds on every switch.
        /// </summary>
        static string _scopedKey;
        static VerbRegistry _scopedValue;

        public static VerbRegistry Registry => Value;

        /// <summary>
        /// Match-faction vocabulary scope: narrows place and direction enums to the
        /// given faction keys. Null gives the single-player registry, an empty list the
        /// full one. The attack verb is kept only in the solo layout; the last scoped
        /// registry is cached by its scope key.
        /// </summary>
        public static VerbRegistry RegistryFor(IReadOnlyList<string> factionColorKeys) {
            if (factionColorKeys == null) return SinglePlayerValue;
            if (factionColorKeys.Count == 0) return Value;
            // Solo means the local layout id equals the literal exactly, with ordinal,
            // case-sensitive comparison.
            bool solo = string.Equals(MultiplayerBootstrap.LocalLayoutId, "island-solo-v1", StringComparison.Ordinal);
            // Appending "+attack" gives the same faction set a different key in solo and non-solo
            // layouts, so a cached registry with the wrong attack setting is never reused.
            var key = MatchVocabularyScope.ScopeKey(factionColorKeys) + (solo ? "+attack" : string.Empty);
            if (!string.Equals(_scopedKey, key, StringComparison.Ordinal)) {
                _scopedValue = Build(
                    MatchVocabularyScope.Places(factionColorKeys),
                    MatchVocabularyScope.Directions(factionColorKeys),
                    includeAttack: solo);
                // The key is stored only after Build returns, so a throwing Build leaves the
                // previous key and registry in place.
                _scopedKey = key;
            }
            return _scopedValue;
        }

        static VerbRegistry Build(
            string[] places,
            string[] directions,
            bool includeAttack) {
            // Besides the verbs, the registry starts with "clarify" and "converse", which have
            // descriptions but no schema, to cover unclear orders and plain talk.
            var registry = new VerbRegistry(new Dictionary<string, string>(StringComparer.Ordinal) {
                ["clarify"] = "The chief spoke intelligibly but the order is unsupported or lacks a needed target. Ask one short, concrete question in tribe diction.",
                ["converse"] = "The chief asks a question, seeks advice, or talks to the tribe without ordering an action.",
            });
            // Every verb requires "who", and each verb's required list names every property it
            // declares, so no argument can be left out.
            Register(registry, GoTo,
                "Move the named tribe members to one named landmark. Use only for travel, not gathering, hunting, scouting, or following the chief.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who(),
                    ["place"] = SchemaBuilder.Enum("Named island landmark.", places)
                }, new[] { "who", "place" });
            Register(registry, Gather,
                "Gather a camp resource. What must be berries or wood. Use only when the chief asks to collect or fetch resources.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who(),
                    ["what"] = SchemaBuilder.Enum("Resource to collect.", Resources)
                }, new[] { "who", "what" });
            Register(registry, Hunt,
                "Hunt prey for food. The only huntable prey is boar. Do not use for scouting or fighting rivals.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who(),
                    ["prey"] = SchemaBuilder.Enum("Huntable prey.", Prey)
                }, new[] { "who", "prey" });
            // When includeAttack is false, attack is missing from the registry, so it is not among
            // the verbs the registry offers.
            if (includeAttack) {
                Register(registry, Attack,
                    "Attack the hostile rival tribe. Attackers approach rival members, auto-equip clubs, fight until no rivals remain, or stop when given another order.",
                    VerbLane.Action,
                    new JObject {
                        ["who"] = Who(),
                        ["target"] = SchemaBuilder.Enum("Hostile group to attack.", AttackTargets)
                    }, new[] { "who", "target" });
            }
            Register(registry, Scout,
                "Explore and observe in a cardinal direction or toward a landmark; report sightings without engaging rivals.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who(),
                    ["direction"] = SchemaBuilder.Enum("Direction or landmark to scout.", directions)
                }, new[] { "who", "direction" });
            Register(registry, BuildFire,
                "Build the campfire. Requires wood deposited at camp and takes time. Use only for an explicit fire-building order.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who()
                }, new[] { "who" });
            Register(registry, FollowMe,
                "Make the named tribe members follow the player-chief until stopped or given another task.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who()
                }, new[] { "who" });
            Register(registry, Stop,
                "Immediately stop the named tribe members' current movement or task. 'Stop' does not mean wait for task completion.",
                VerbLane.Action,
                new JObject {
                    ["who"] = Who()
                }, new[] { "who" });
            // Report is the only query verb. Its dispatch report is used as the reply, and
            // Register pins Lanmera as the responder.
            Register(registry, Report,
                "Ask named tribe members for their current task, location, carried resource, and useful observed state. This is a query, never an action.",
                VerbLane.GeneratedFirstQuery,
                new JObject {
                    ["who"] = Who()
                }, new[] { "who" }, useReport: true);
            return registry;
        }

        /// <summary>
        /// "who" is a plain string array with no enum, so member names are not limited to the
        /// Members list; the description tells the model to send ['tribe'] when no one is named.
        /// </summary>
        static JObject Who() {
            return SchemaBuilder.ArrayOfStrings("Tribe member names. Use ['tribe'] when no member is named; omission in speech defaults to the whole tribe.");
        }

        /// <summary>
        /// The responder hint is set by comparing the name with Report rather than from useReport,
        /// so it stays on Report even if the flag changes.
        /// </summary>
        static void Register(VerbRegistry registry, string name, string description, VerbLane lane, JObject properties, string[] required,
            bool useReport = false) {
            // The tool schema is built with strict set to true, and only its "input_schema"
            // property is kept; the explicit cast to JObject throws if that property holds another
            // kind of token.
            registry.Register(new VerbDefinition {
                Name = name,
                Description = description,
                Lane = lane,
                ResponderHint = name == Report ? "Lanmera" : null,
                UseDispatchReportAsResponse = useReport,
                InputSchema = (JObject)SchemaBuilder.Tool(name, description, properties, required, strict: true)["input_schema"]
            });
        }
    }
}
