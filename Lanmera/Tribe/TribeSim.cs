/*
 * A scene-wide singleton that keeps the tribe members, named landmarks and camp progress flags,
 * and answers lookups about them. Awake publishes the instance and scans the scene, and
 * BeginLocalSession rescans and resets all counters and flags to start a run. Resolve turns
 * addressed names into members, and the nearest-resource, nearest-boar and leash methods search
 * the live scene on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaNo;
using UnityEngine;

namespace Lanmera.Tribe
{
    public sealed class TribeSim : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points here, so an old instance
        /// being destroyed leaves a newer one in place.
        /// </summary>
        public static TribeSim Instance { get; private set; }
        public IReadOnlyList<TribeMember> Members => _members;
        public IEnumerable<string> RegisteredLandmarkIds => _landmarks.Keys;

        public Transform Chief;
        public Campfire Campfire;
        public DayNightCycle DayNight;

        public int BerriesAtCamp, WoodAtCamp;
        public bool BerriesGathered, WoodGathered, DutScoutedRidge, ProwlersSighted, BriefingDelivered, FireOrdered, NightSurvived;
        public float LastPlayerCommandAt;

        private readonly List<TribeMember> _members = new();
        /// <summary>
        /// Ids match case-insensitively, and when two landmarks share an id, the one enumerated
        /// last wins.
        /// </summary>
        private readonly Dictionary<string, Transform> _landmarks = new(StringComparer.OrdinalIgnoreCase);

        private void Awake()
        {
            Instance = this;
            RefreshRegistry();
        }

        public void BeginLocalSession()
        {
            if (SingleplayerLandmarkInstaller.EnsureRivalCamp() == null)
                Debug.LogWarning("[landmark] no singleplayer rival-camp anchor found in prowler setup.");
            // Rescanning after the installer call lets the registry include whatever it placed in
            // the scene.
            RefreshRegistry();
            LastPlayerCommandAt = Time.time;
            BerriesAtCamp = WoodAtCamp = 0;
            BerriesGathered = WoodGathered = DutScoutedRidge = ProwlersSighted = BriefingDelivered =
                FireOrdered = NightSurvived = false;
        }

        public void RefreshRegistry()
        {
            _members.Clear();
            _members.AddRange(FindObjectsByType<TribeMember>(FindObjectsSortMode.None));
            _landmarks.Clear();
            foreach (var landmark in FindObjectsByType<Landmark>(FindObjectsSortMode.None)) _landmarks[landmark.Id] = landmark.transform;
            // `??=` fills only unset fields, keeping inspector assignments, but it checks C# null,
            // so a destroyed Unity object is not replaced.
            Campfire ??= FindFirstObjectByType<Campfire>();
            DayNight ??= FindFirstObjectByType<DayNightCycle>();
            Chief ??= Camera.main?.transform;
        }

        public List<TribeMember> Resolve(IEnumerable<string> who)
        {
            var normalized = TribeAddressing.Normalize(who);
            // Returns a copy so callers can edit the list without changing `_members`.
            if (TribeAddressing.SelectsWholeTribe(normalized)) return new List<TribeMember>(_members);
            return _members.Where(member => TribeAddressing.Matches(normalized, member.MemberName)).ToList();
        }

        public bool TryLandmark(string id, out Vector3 position)
        {
            // A null id becomes "" because a dictionary lookup with a null key throws.
            if (_landmarks.TryGetValue(id ?? "", out var transform)) { position = transform.position; return true; }
            position = default; return false;
        }

        /// <summary>
        /// Skips depleted nodes (Amount 0 or less) and returns null when no node qualifies.
        /// </summary>
        public ResourceNode NearestResource(ResourceKind kind, Vector3 from) =>
            FindObjectsByType<ResourceNode>(FindObjectsSortMode.None)
                .Where(n => n.Kind == kind && n.Amount > 0)
                .OrderBy(n => Vector3.Distance(from, n.transform.position)).FirstOrDefault();

        public BoarAgent NearestBoar(Vector3 from) =>
            FindObjectsByType<BoarAgent>(FindObjectsSortMode.None)
                .Where(b => b.isActiveAndEnabled && !b.Hunted)
                .OrderBy(b => Vector3.Distance(from, b.transform.position)).FirstOrDefault();

        public void ApplyLeashes(IReadOnlyDictionary<string, float> ranges)
        {
            // A patrol missing from `ranges`, or every patrol when `ranges` is null, gets a hold
            // range of 0.
            foreach (var patrol in FindObjectsByType<ProwlerPatrol>(FindObjectsSortMode.None))
                patrol.SetHoldRange(ranges != null && ranges.TryGetValue(patrol.EntityId, out var r) ? r : 0f);
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
