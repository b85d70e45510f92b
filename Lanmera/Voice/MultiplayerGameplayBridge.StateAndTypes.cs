/*
 * Declares the shared state for the MultiplayerGameplayBridge partial class, along with the small
 * nested types that describe it. The fields fall into a few groups: caches and lists for proxy
 * objects, motion and input timing helpers, bounded metric windows (many of them kept per client),
 * and bookkeeping for commands, joins and scenario events. The nested archetypes and readonly
 * structs describe proxy visuals, command markers, pending join publications and per-faction
 * inventory and scenario snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lanmera.Networking;
using Lanmera.Tribe;
using UnityEngine;

namespace Lanmera.Voice
{
    /// <summary>
    /// Bridges the networked owner-faction transport stream into the existing Lanmera world.
    /// </summary>
    public sealed partial class MultiplayerGameplayBridge : MonoBehaviour, IAuthoritativeChiefInputObserver
    {
        /// <summary>
        /// Static readonly fields are initialized before instance field initializers run, so
        /// _motionStore below is built with a capacity of 280.
        /// </summary>
        static readonly int MotionStoreCapacity = 280;
        readonly Dictionary<Transform, MultiplayerCavemanProxyVisual> _proxyVisualCache = new Dictionary<Transform, MultiplayerCavemanProxyVisual>();
        readonly Dictionary<Transform, CarriedResourceVisual> _carriedVisualCache = new Dictionary<Transform, CarriedResourceVisual>();
        readonly Dictionary<Transform, Renderer> _proxyRendererCache = new Dictionary<Transform, Renderer>();
        readonly List<Transform> _bugProxies = new List<Transform>();
        readonly List<ReplicationV10ClientEntity> _hordeEntityScratch = new List<ReplicationV10ClientEntity>();
        readonly List<bool> _bugProxySeen = new List<bool>();
        readonly EntityMotionStore _motionStore = new EntityMotionStore(MotionStoreCapacity);
        /// <summary>
        /// The chief slot array has 4 entries and the member slot array has 20. Together that is
        /// 24, the same length as _priorRenderedMotion.
        /// </summary>
        readonly EntityId[] _chiefMotionIds = new EntityId[4];
        readonly EntityId[] _memberMotionIds = new EntityId[20];
        readonly List<ReplicationV10ClientEntity> _motionIdScratch = new List<ReplicationV10ClientEntity>();
        /// <summary>
        /// Unlike most collections here, this set and the next are not readonly, so their
        /// references can be reassigned.
        /// </summary>
        HashSet<EntityId> _motionIdsCurrent = new HashSet<EntityId>();
        HashSet<EntityId> _motionIdsPrevious = new HashSet<EntityId>();
        /// <summary>
        /// The simulation and motion cadences use the same 1/30 argument as the OwnerInputClock.
        /// The state, network-sample and RTT cadences use 0.5, 15.0 and 1.0.
        /// </summary>
        readonly CadenceAccumulator _simulationCadence = new CadenceAccumulator(1.0 / 30.0);
        readonly CadenceAccumulator _motionCadence = new CadenceAccumulator(1.0 / 30.0);
        readonly CadenceAccumulator _stateCadence = new CadenceAccumulator(0.5);
        readonly OwnerInputClock _ownerInputClock = new OwnerInputClock(1.0 / 30.0);
        readonly AuthoritativeMotionClock _authoritativeMotionClock = new AuthoritativeMotionClock();
        readonly CadenceAccumulator _networkSampleCadence = new CadenceAccumulator(15.0);
        readonly CadenceAccumulator _rttSampleCadence = new CadenceAccumulator(1.0);
        readonly ChiefInputBatch _receivedInputBatch = new ChiefInputBatch();
        readonly ChiefInputBatch _sendInputBatch = new ChiefInputBatch();
        readonly ChiefPredictionHistory _predictionHistory = new ChiefPredictionHistory();
        /// <summary>
        /// Starts at -1.0, as do the other timestamp and tick fields here, before anything has been
        /// recorded.
        /// </summary>
        double _lastLocalCommandAt = -1.0;
        readonly JoinAssignmentKind[] _assignmentKindsByFaction = new JoinAssignmentKind[4];
        /// <summary>
        /// Most metric windows hold 512 samples. The render-step window holds 4096.
        /// </summary>
        readonly BoundedMetricWindow _motionInterarrivalMs = new BoundedMetricWindow(512);
        readonly BoundedMetricWindow _motionReceiveAgeMs = new BoundedMetricWindow(512);
        readonly BoundedMetricWindow _motionRenderAgeMs = new BoundedMetricWindow(512);
        readonly BoundedMetricWindow _clientFrameMs = new BoundedMetricWindow(512);
        readonly BoundedMetricWindow _renderStepCm = new BoundedMetricWindow(4096);
        readonly BoundedMetricWindow _ownerCorrectionCm = new BoundedMetricWindow(512);
        readonly BoundedMetricWindow _ownerPresentationCorrectionCm = new BoundedMetricWindow(512);
        readonly FactionInputMetricWindow _factionInputMetrics = new FactionInputMetricWindow();
        readonly BoundedMetricWindow _serverFrameMs = new BoundedMetricWindow(512);
        readonly BoundedMetricWindow _simTickMs = new BoundedMetricWindow(512);
        readonly Stopwatch _simTickStopwatch = new Stopwatch();
        readonly CadenceAccumulator _hordeLogCadence = new CadenceAccumulator(10.0);
        readonly BoundedMetricWindow _motionPayloadBytes = new BoundedMetricWindow(512);
        /// <summary>
        /// The per-client tables are keyed by the same ulong id type that the RTT and input-timing
        /// dictionaries below use.
        /// </summary>
        readonly Dictionary<ulong, BoundedMetricWindow> _motionPayloadBytesByClient = new Dictionary<ulong, BoundedMetricWindow>();
        readonly Dictionary<ulong, long> _motionRecordsSentAtWindowStart = new Dictionary<ulong, long>();
        readonly Dictionary<ulong, BoundedMetricWindow> _rttMs = new Dictionary<ulong, BoundedMetricWindow>();
        readonly Dictionary<ulong, BoundedMetricWindow> _rttVariationMs = new Dictionary<ulong, BoundedMetricWindow>();
        double _lastNetDiagSendWarnAt = -1.0;
        readonly Dictionary<ulong, double> _lastNetDiagReceiveWarnAt = new Dictionary<ulong, double>();
        readonly Dictionary<ulong, double> _lastChiefInputReceiveAt = new Dictionary<ulong, double>();
        readonly Dictionary<ulong, double> _inputReceiveGapMsMax = new Dictionary<ulong, double>();
        readonly Dictionary<ulong, long> _inputBatchesReceived = new Dictionary<ulong, long>();
        double _lastInputBatchSentAt = -1.0;
        double _lastLateUpdateAt = -1.0;
        readonly Vector3[] _priorRenderedMotion = new Vector3[24];
        double _lastChiefIntentSampleAt = -1.0;
        long _lastReconciledSimulationTick = -1L;
        long _lastTransportSmokeTick = -1L;
        /// <summary>
        /// Its length of 3 matches the three members of OwnerForcedResetReason.
        /// </summary>
        readonly long[] _ownerForcedResetReasons = new long[3];
        /// <summary>
        /// The display delay starts at 100.0 ms.
        /// </summary>
        double _displayAdaptiveDelayMs = 100.0;
        long _motionStreamStartTick = -1L;
        /// <summary>
        /// This placeholder HUD text stays in place until the faction title and roster are
        /// assigned.
        /// </summary>
        string _hudFactionTitle = "YOUR FACTION";
        string _hudRosterText = "Roster unavailable.";
        /// <summary>
        /// The ordinal comparer makes the proxy and label keys case-sensitive and independent of
        /// culture.
        /// </summary>
        readonly Dictionary<string, Transform> _proxies = new Dictionary<string, Transform>(StringComparer.Ordinal);
        readonly Dictionary<string, TextMesh> _proxyLabels = new Dictionary<string, TextMesh>(StringComparer.Ordinal);
        /// <summary>
        /// Each blocker array has six fixed slots, one array for berry stations and one for wood
        /// stations.
        /// </summary>
        readonly BoxCollider[] _clientBerryStationBlockers = new BoxCollider[6];
        readonly BoxCollider[] _clientWoodStationBlockers = new BoxCollider[6];
        /// <summary>
        /// Starts as the shared empty array, so no allocation happens until a real array is
        /// assigned.
        /// </summary>
        Vector3[] _boarProxyPositions = Array.Empty<Vector3>();

        /// <summary>
        /// Describes how a proxy is built: a Unity primitive, a collider kind, whether it has a
        /// label, and optional colour and scale. FixedColor and CreationScale stay null in any
        /// archetype that does not set them.
        /// </summary>
        sealed class ProxyVisualArchetype
        {
            public PrimitiveType Primitive;
            public ProxyColliderKind Collider;
            public bool HasLabel;
            public Color? FixedColor;
            public Vector3? CreationScale;
            public bool CavemanVisual;
        }

        enum ProxyColliderKind { None, Actor, Boar, SolidPrimitive }

        /// <summary>
        /// Seven shared archetype instances. Because their fields are public and mutable, a change
        /// to one of them affects every proxy that uses it.
        /// </summary>
        static class ProxyArchetypes
        {
            /// <summary>
            /// Camp and Fire carry labels but no collider.
            /// </summary>
            public static readonly ProxyVisualArchetype Camp = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Cylinder,
                Collider = ProxyColliderKind.None,
                HasLabel = true
            };
            /// <summary>
            /// Chief and Member both use the Actor collider and the caveman visual. They differ
            /// only in primitive shape: cylinder for Chief, capsule for Member.
            /// </summary>
            public static readonly ProxyVisualArchetype Chief = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Cylinder,
                Collider = ProxyColliderKind.Actor,
                HasLabel = true,
                CavemanVisual = true
            };
            public static readonly ProxyVisualArchetype Member = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Capsule,
                Collider = ProxyColliderKind.Actor,
                HasLabel = true,
                CavemanVisual = true
            };
            public static readonly ProxyVisualArchetype Fire = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Sphere,
                Collider = ProxyColliderKind.None,
                HasLabel = true,
                FixedColor = new Color(1f, 0.45f, 0.05f)
            };
            public static readonly ProxyVisualArchetype Ridge = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Cube,
                Collider = ProxyColliderKind.None,
                HasLabel = true,
                FixedColor = new Color(0.38f, 0.34f, 0.27f)
            };
            /// <summary>
            /// Boar is the only archetype that uses the Boar collider kind.
            /// </summary>
            public static readonly ProxyVisualArchetype Boar = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Capsule,
                Collider = ProxyColliderKind.Boar,
                HasLabel = true,
                FixedColor = new Color(0.32f, 0.18f, 0.12f)
            };
            /// <summary>
            /// Bug is the only archetype without a label and the only one with a creation scale,
            /// set to 0.5 on each axis.
            /// </summary>
            public static readonly ProxyVisualArchetype Bug = new ProxyVisualArchetype
            {
                Primitive = PrimitiveType.Cube,
                Collider = ProxyColliderKind.None,
                HasLabel = false,
                FixedColor = new Color(0.55f, 0.12f, 0.10f),
                CreationScale = Vector3.one * 0.5f
            };
        }

        readonly Dictionary<int, InventoryMarker> _inventoryMarkers = new Dictionary<int, InventoryMarker>();
        readonly Dictionary<int, ScenarioMarker> _scenarioMarkers = new Dictionary<int, ScenarioMarker>();
        readonly Dictionary<ulong, ulong> _priorRtt = new Dictionary<ulong, ulong>();
        string _lastCommandStatus = "No multiplayer order resolved yet.";
        /// <summary>
        /// The ordinal string keys of in-flight server commands are paired with a queue that
        /// records the order in which keys were added.
        /// </summary>
        readonly Dictionary<string, ServerCommandMarker> _serverCommandsInFlight = new Dictionary<string, ServerCommandMarker>(StringComparer.Ordinal);
        readonly Queue<string> _serverCommandMarkerOrder = new Queue<string>();
        /// <summary>
        /// Pending join publications are held per ulong id. The drain list below is kept as a
        /// reusable buffer.
        /// </summary>
        readonly Dictionary<ulong, PendingJoinPublication> _pendingJoinPublications = new Dictionary<ulong, PendingJoinPublication>();
        readonly HashSet<ulong> _replicationReadyClients = new HashSet<ulong>();
        readonly List<PendingJoinPublication> _joinPublicationDrain = new List<PendingJoinPublication>();
        readonly ScenarioEventBacklog _pendingScenarioEvents = new ScenarioEventBacklog();

        /// <summary>
        /// Both string arguments are coerced from null to empty, so Verb and TargetKind are never
        /// null.
        /// </summary>
        readonly struct ServerCommandMarker
        {
            public ServerCommandMarker(double receivedAt, string verb, string targetKind)
            {
                ReceivedAt = receivedAt;
                Verb = verb ?? string.Empty;
                TargetKind = targetKind ?? string.Empty;
            }

            public double ReceivedAt { get; }
            public string Verb { get; }
            public string TargetKind { get; }
        }

        readonly struct PendingJoinPublication
        {
            public PendingJoinPublication(ulong clientId, int factionId, JoinAssignmentKind assignmentKind)
            {
                ClientId = clientId;
                FactionId = factionId;
                AssignmentKind = assignmentKind;
            }

            public ulong ClientId { get; }
            public int FactionId { get; }
            public JoinAssignmentKind AssignmentKind { get; }
        }

        /// <summary>
        /// There are three reasons, which matches the length of _ownerForcedResetReasons.
        /// </summary>
        enum OwnerForcedResetReason
        {
            AuthoritativeTeleport,
            InvalidAuthoritativeState,
            CorrectionOverOneMeter,
        }

        readonly Dictionary<string, ClientCommandMarker> _clientCommandsInFlight = new Dictionary<string, ClientCommandMarker>(StringComparer.Ordinal);
        readonly List<string> _unansweredCommands = new List<string>();

        /// <summary>
        /// Unlike ServerCommandMarker, this constructor stores verb and targetKind as given, so
        /// either one can be null.
        /// </summary>
        readonly struct ClientCommandMarker
        {
            public ClientCommandMarker(double sentAt, string verb, string targetKind)
            {
                SentAt = sentAt;
                Verb = verb;
                TargetKind = targetKind;
            }

            public double SentAt { get; }
            public string Verb { get; }
            public string TargetKind { get; }
        }

        /// <summary>
        /// Marked Serializable so Unity's serializers, such as JsonUtility, can read and write its
        /// public fields.
        /// </summary>
        [Serializable]
        sealed class MatchStartMarker
        {
            public int Generation;
            public double ServerTime;
        }

        [Serializable]
        sealed class ChiefSwingNotice
        {
            public int FactionId;
            public float Pitch;
        }

        /// <summary>
        /// Holds a snapshot of one faction's three resource counts.
        /// </summary>
        readonly struct InventoryMarker
        {
            public InventoryMarker(int berries, int wood, int meat)
            {
                Berries = berries;
                Wood = wood;
                Meat = meat;
            }

            public int Berries { get; }
            public int Wood { get; }
            public int Meat { get; }
        }

        /// <summary>
        /// Beat is computed once, at construction, by passing seven progress flags from the faction
        /// snapshot to the enclosing class's static ScenarioBeat.
        /// </summary>
        readonly struct ScenarioMarker
        {
            public ScenarioMarker(NetworkFactionSnapshot faction)
            {
                Beat = ScenarioBeat(
                    faction.BriefingDelivered,
                    faction.BerriesGathered,
                    faction.WoodGathered,
                    faction.DutScoutedRidge,
                    faction.ProwlersSighted,
                    faction.FireLit,
                    faction.NightSurvived);
            }

            public string Beat { get; }
        }
    }
}
