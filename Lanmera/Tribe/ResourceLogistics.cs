/*
 * Drives three prefab-based visuals for camp resources. Each loads its prefabs from Resources
 * under "ResourceLogistics/" and parents them to its own transform. ResourceSourceVisual picks one
 * of four models for a gathering source from its remaining share of the initial amount.
 * CarriedResourceVisual spawns a bundle on a character; each LateUpdate pulls the bundle between
 * the humanoid hands and bends the forearms toward it. CampStockpileVisual rebuilds a rack or tray
 * with discrete bundles built from CarriedResourceVisual.BundleAsset names. Each Apply compares
 * its inputs with the last applied state and returns early when nothing changes; otherwise it
 * destroys the old instances before spawning new ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using IxdaNo;

namespace Lanmera.Tribe
{
    /// <summary>
    /// Ordered from most to least stocked. Empty also covers a non-positive initial amount.
    /// </summary>
    public enum ResourceVisualTier { Full, Diminished, Sparse, Empty }

    /// <summary>
    /// A camp source retains its authoritative amount; the visible tier is
    /// derived at the two-thirds and one-third thresholds of the initial amount.
    /// </summary>
    public sealed class ResourceSourceVisual : MonoBehaviour
    {
        private GameObject _instance;
        private string _assetName;

        public ResourceVisualTier Tier { get; private set; }

        /// <summary>
        /// Uses integer products instead of division so there is no rounding. With initial 30:
        /// amount 21 gives 63 &gt; 60, so Full. Amount 20 gives 60, not above 60, but at least 30,
        /// so Diminished. Amount 10 gives 30 &gt;= 30, so Diminished. Amount 9 gives 27, so Sparse.
        /// </summary>
        public static ResourceVisualTier TierFor(int amount, int initial)
        {
            if (amount <= 0 || initial <= 0) return ResourceVisualTier.Empty;
            if (amount * 3 > initial * 2) return ResourceVisualTier.Full;
            return amount * 3 >= initial ? ResourceVisualTier.Diminished : ResourceVisualTier.Sparse;
        }

        public void Apply(CampResourceKind kind, int amount, int initial)
        {
            // The placeholder marker is hidden; the source is shown by its
            // loaded asset instead.
            var marker = GetComponent<Renderer>();
            if (marker != null) marker.enabled = false;
            Tier = TierFor(amount, initial);
            string asset = SourceAsset(kind, Tier);
            // Reloading is skipped only when the same asset is still instantiated. After a failed
            // load _instance stays null, so the next call retries the load.
            if (_assetName == asset && _instance != null) return;

            DestroyInstance();
            _assetName = asset;
            var prefab = Resources.Load<GameObject>("ResourceLogistics/" + asset);
            // A missing prefab leaves the source invisible, because the marker is already hidden.
            if (prefab == null) return;
            _instance = Instantiate(prefab, transform, false);
            _instance.name = asset;
        }

        /// <summary>
        /// Any kind other than Wood falls through to the berry models. Empty maps to the depleted
        /// or bare model.
        /// </summary>
        private static string SourceAsset(CampResourceKind kind, ResourceVisualTier tier)
        {
            if (kind == CampResourceKind.Wood)
            {
                switch (tier)
                {
                    case ResourceVisualTier.Full: return "WoodSource_Full";
                    case ResourceVisualTier.Diminished: return "WoodSource_Diminished";
                    case ResourceVisualTier.Sparse: return "WoodSource_Sparse";
                    default: return "WoodSource_Depleted";
                }
            }

            switch (tier)
            {
                case ResourceVisualTier.Full: return "BerrySource_Ripe";
                case ResourceVisualTier.Diminished: return "BerrySource_Diminished";
                case ResourceVisualTier.Sparse: return "BerrySource_Sparse";
                default: return "BerrySource_Bare";
            }
        }

        private void DestroyInstance()
        {
            if (_instance == null) return;
            // Destroy is deferred and meant for play mode; DestroyImmediate covers calls made in
            // the editor outside play mode.
            if (Application.isPlaying) Destroy(_instance);
            else DestroyImmediate(_instance);
            _instance = null;
        }
    }

    /// <summary>
    /// A composite two-hand carry visual. The bundle is moved toward the
    /// midpoint of the two humanoid hand bones, with the two forearms aimed
    /// at it.
    /// </summary>
    public sealed class CarriedResourceVisual : MonoBehaviour
    {
        private GameObject _instance;
        private Animator _animator;
        private Transform _leftHand;
        private Transform _rightHand;
        private Transform _leftForearm;
        private Transform _rightForearm;
        /// <summary>
        /// Name of the last bundle asset; empty means nothing is carried. It starts empty, so a
        /// first Apply with amount 0 returns without any work.
        /// </summary>
        private string _key = string.Empty;

        public string Resource { get; private set; } = string.Empty;
        public int Amount { get; private set; }

        public void Apply(string resource, int amount)
        {
            // Lower-casing lets BundleAsset's case labels match input in any case, and null is
            // treated as no resource.
            resource = (resource ?? string.Empty).ToLowerInvariant();
            amount = Mathf.Max(0, amount);
            string asset = amount > 0 ? BundleAsset(resource, amount) : string.Empty;
            Resource = resource;
            Amount = amount;
            // Returns early when the same asset is already shown. It also returns when both the
            // old and new keys are empty, which covers amount 0 and unknown resource names.
            if (_key == asset && (_instance != null || asset.Length == 0)) return;

            Clear();
            _key = asset;
            if (asset.Length == 0) return;

            var prefab = Resources.Load<GameObject>("ResourceLogistics/" + asset);
            if (prefab == null) return;
            _instance = Instantiate(prefab, transform, false);
            _instance.name = "Carried " + asset;
            // This is the initial local pose. Once hands are bound, LateUpdate overrides the world
            // position and rotation, but the 0.75 scale remains.
            _instance.transform.localPosition = new Vector3(0f, 1.15f, 0.36f);
            _instance.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            _instance.transform.localScale = Vector3.one * 0.75f;
            // Clear has nulled the previous bone references. On a non-humanoid carrier they stay
            // null, and the bundle keeps its fixed local pose.
            BindHands();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after animation, so the bone positions read here are this frame's
            // pose, and the forearm rotations set below replace the animated ones.
            if (_instance == null || _leftHand == null || _rightHand == null) return;

            Vector3 target = (_leftHand.position + _rightHand.position) * 0.5f;
            // Each frame covers 65% of the remaining gap to the hand midpoint, so the bundle eases
            // toward it instead of snapping.
            _instance.transform.position = Vector3.Lerp(_instance.transform.position, target, 0.65f);
            // Keep the bundle's long axis aligned with the two hand bones, with
            // its up axis following the character's up.
            Vector3 carryAxis = _rightHand.position - _leftHand.position;
            if (carryAxis.sqrMagnitude > 0.001f)
            {
                // Forward is carryAxis × up, so LookRotation's right axis works out to the part of
                // carryAxis perpendicular to up. The bundle's local X therefore points from the
                // left hand toward the right. Hands closer than about 3 cm (0.001 squared) are
                // skipped, because their axis direction is unstable.
                _instance.transform.rotation = Quaternion.LookRotation(
                    Vector3.Cross(carryAxis.normalized, transform.up), transform.up);
            }
            AimForearm(_leftForearm, _leftHand, target);
            AimForearm(_rightForearm, _rightHand, target);
        }

        private void BindHands()
        {
            _animator = GetComponentInChildren<Animator>();
            // Bones are read only from a humanoid Animator; otherwise the hand fields stay null
            // and LateUpdate does nothing.
            if (_animator == null || !_animator.isHuman) return;
            _leftHand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            _leftForearm = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _rightForearm = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
        }

        /// <summary>
        /// FromToRotation turns the forearm→hand direction onto the forearm→target direction.
        /// Pre-multiplying applies that turn in world space, and Slerp moves the forearm 70% of the
        /// way toward it each frame.
        /// </summary>
        private static void AimForearm(Transform forearm, Transform hand, Vector3 target)
        {
            if (forearm == null || hand == null) return;
            Vector3 current = hand.position - forearm.position;
            Vector3 desired = target - forearm.position;
            // Vectors shorter than 1 cm (0.0001 squared) give no reliable direction, so the
            // forearm is left as posed.
            if (current.sqrMagnitude < 0.0001f || desired.sqrMagnitude < 0.0001f) return;
            Quaternion aimed = Quaternion.FromToRotation(current, desired) * forearm.rotation;
            forearm.rotation = Quaternion.Slerp(forearm.rotation, aimed, 0.7f);
        }

        private void Clear()
        {
            if (_instance != null)
            {
                if (Application.isPlaying) Destroy(_instance);
                else DestroyImmediate(_instance);
            }
            _instance = null;
            _leftHand = null;
            _rightHand = null;
            _leftForearm = null;
            _rightForearm = null;
        }

        /// <summary>
        /// Meat caps at 2 and other resources at 3, and any amount below 1 is raised to 1. For
        /// example, ("wood", 5) gives "WoodBundle_3", ("meat", 5) gives "MeatBundle_2", and an
        /// unknown resource gives an empty name.
        /// </summary>
        internal static string BundleAsset(string resource, int amount)
        {
            int count = resource == "meat" ? Mathf.Clamp(amount, 1, 2) : Mathf.Clamp(amount, 1, 3);
            switch (resource)
            {
                case "wood": return $"WoodBundle_{count}";
                case "berries": return $"BerryBundle_{count}";
                case "meat": return $"MeatBundle_{count}";
                default: return string.Empty;
            }
        }
    }

    /// <summary>
    /// The placed rack/tray is the stockpile itself. Its discrete visible
    /// contents are derived from the authoritative amount at fixed
    /// capacities: Wood 30, Berries 30, Meat 6.
    /// </summary>
    public sealed class CampStockpileVisual : MonoBehaviour
    {
        /// <summary>
        /// Holds every spawned child, including the rack, the bundles and the full marker, so Clear
        /// can remove them all.
        /// </summary>
        private readonly List<GameObject> _instances = new List<GameObject>();
        private CampResourceKind _kind;
        /// <summary>
        /// The -1 starting value never equals a clamped amount, so the first Apply always builds,
        /// even for zero.
        /// </summary>
        private int _amount = -1;

        public int VisibleBundleCount { get; private set; }
        public int VisibleRemainder { get; private set; }
        public bool IsFull { get; private set; }

        public void Apply(CampResourceKind kind, int amount)
        {
            int capacity = CapacityFor(kind);
            // CapacityFor throws for an unknown kind before anything is cleared. Amounts above
            // capacity are shown as full, and negative amounts as empty.
            amount = Mathf.Clamp(amount, 0, capacity);
            if (_amount == amount && _kind == kind) return;

            Clear();
            _kind = kind;
            _amount = amount;
            string rack = kind == CampResourceKind.Wood ? "WoodRack" :
                kind == CampResourceKind.Berries ? "BerryTray" : "MeatDryingRack";
            Add(rack, Vector3.zero);

            // Wood at 14 gives 4 full bundles of 3 plus a remainder of 2. Meat at 5 gives 2
            // bundles of 2 plus a remainder of 1.
            int perBundle = kind == CampResourceKind.Meat ? 2 : 3;
            VisibleBundleCount = amount / perBundle;
            VisibleRemainder = amount % perBundle;
            int maximumVisibleBundles = kind == CampResourceKind.Meat ? 3 : 10;
            for (int i = 0; i < Mathf.Min(VisibleBundleCount, maximumVisibleBundles); i++)
                Add(CarriedResourceVisual.BundleAsset(KindName(kind), perBundle), SlotPosition(i, maximumVisibleBundles));

            // The remainder takes the next free slot. In the wood example, slots 0 to 3 get
            // WoodBundle_3 and slot 4 gets WoodBundle_2. At capacity the remainder is 0, so the
            // slot limit is never exceeded.
            if (VisibleRemainder > 0 && VisibleBundleCount < maximumVisibleBundles)
                Add(CarriedResourceVisual.BundleAsset(KindName(kind), VisibleRemainder), SlotPosition(VisibleBundleCount, maximumVisibleBundles));
            // Compared after clamping, so any amount at or above capacity counts as full.
            IsFull = amount == capacity;
            if (IsFull) Add("StockpileFullMarker", FullMarkerPosition(kind));
        }

        internal static int CapacityFor(CampResourceKind kind)
        {
            switch (kind)
            {
                case CampResourceKind.Wood: return 30;
                case CampResourceKind.Berries: return 30;
                case CampResourceKind.Meat: return 6;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        private void Add(string asset, Vector3 localPosition)
        {
            var prefab = Resources.Load<GameObject>("ResourceLogistics/" + asset);
            if (prefab == null) return;
            var instance = Instantiate(prefab, transform, false);
            instance.name = asset;
            instance.transform.localPosition = localPosition;
            instance.transform.localScale = Vector3.one * 0.72f;
            _instances.Add(instance);
        }

        /// <summary>
        /// Meat's three slots form one row of 3; other kinds use rows of 5, and slot / columns is
        /// integer division. Slot 0 of 10 lands at x = -0.84, y = 0.20. Slot 7 is column 2, row 1,
        /// giving x = 0 and y = 0.52.
        /// </summary>
        private static Vector3 SlotPosition(int slot, int maximumSlots)
        {
            int columns = maximumSlots == 3 ? 3 : 5;
            return new Vector3((slot % columns - (columns - 1) * 0.5f) * 0.42f,
                0.20f + slot / columns * 0.32f, 0f);
        }

        private static Vector3 FullMarkerPosition(CampResourceKind kind)
        {
            switch (kind)
            {
                case CampResourceKind.Berries: return new Vector3(0f, 1.05f, -0.05f);
                case CampResourceKind.Wood: return new Vector3(0f, 1.25f, -0.05f);
                default: return new Vector3(0f, 1.55f, -0.05f);
            }
        }

        private static string KindName(CampResourceKind kind)
        {
            return kind == CampResourceKind.Wood ? "wood" :
                kind == CampResourceKind.Berries ? "berries" : "meat";
        }

        /// <summary>
        /// Destroys each tracked child that still exists, then empties the list, so the next Apply
        /// starts from a bare transform.
        /// </summary>
        private void Clear()
        {
            foreach (var instance in _instances)
                if (instance != null)
                {
                    if (Application.isPlaying) Destroy(instance);
                    else DestroyImmediate(instance);
                }
            _instances.Clear();
        }
    }
}
