using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Tribe
{
    /// <summary>
    /// The club's owned sounds. Variant groups come from the resource folder layout
    /// (`Resources/SFX/Club/{group}-{nn}`), so dropping a new variant file in grows the
    /// group with no code change. Variant choice never repeats back-to-back, pitch varies a
    /// touch, and playback rides a small pool of world-space voices.
    /// </summary>
    public static class ClubAudio
    {
        /// <summary>
        /// Six voices are reused round-robin, so a seventh sound started while all six still play
        /// cuts in on the oldest voice's source.
        /// </summary>
        private const int SourceCount = 6;
        private const float MaxDistance = 40f;

        /// <summary>Contact surface → impact group ('rock' / 'tree' / 'bush').</summary>
        public static void PlayImpact(string category, Vector3 position)
        {
            // The category becomes part of the group name, so "rock" plays variants loaded as
            // "club-hit-rock-01", "club-hit-rock-02" and so on.
            Play("club-hit-" + category, position, 1f);
        }

        public static void PlayWhoosh(Vector3 position)
        {
            Play("club-whoosh", position, 0.7f);
        }

        /// <summary>
        /// Null or empty names play nothing; other names are lower-cased so "Mara" and "mara" reach
        /// the same "hurt-mara" group.
        /// </summary>
        public static void PlayHurt(string memberName, Vector3 position)
        {
            if (string.IsNullOrEmpty(memberName)) return;
            Play("hurt-" + memberName.ToLowerInvariant(), position, 0.9f);
        }

        /// <summary>
        /// Last variant played per group, kept across calls so the same clip is never chosen twice
        /// in a row.
        /// </summary>
        private static readonly Dictionary<string, int> _lastVariant = new Dictionary<string, int>();
        private static Dictionary<string, List<AudioClip>> _groups;
        private static AudioSource[] _sources;
        private static int _nextSource;

        /// <summary>
        /// Unknown or empty groups only log and return, so a missing sound never throws during
        /// combat.
        /// </summary>
        private static void Play(string group, Vector3 position, float volume)
        {
            EnsureLoaded();
            if (!_groups.TryGetValue(group, out var clips) || clips.Count == 0)
            {
                Debug.Log("[combat] no sfx for '" + group + "'");
                return;
            }
            int pick = Random.Range(0, clips.Count);
            // With one clip there is nothing to avoid; otherwise a repeat steps to the next index,
            // e.g. 3 clips, last 2, picked 2 becomes 0.
            if (clips.Count > 1 && _lastVariant.TryGetValue(group, out var previous) && pick == previous)
                pick = (pick + 1) % clips.Count;
            _lastVariant[group] = pick;
            var source = _sources[_nextSource];
            // Advance the ring before playing, so six calls in a row cycle through sources 0 to 5
            // and the next wraps to 0.
            _nextSource = (_nextSource + 1) % _sources.Length;
            source.transform.position = position;
            // Pitch is randomized per play by about six percent either way; this persists on the
            // source until its next use.
            source.pitch = Random.Range(0.94f, 1.06f);
            source.PlayOneShot(clips[pick], volume);
        }

        /// <summary>
        /// Reloads when the pooled sources were destroyed (source 0 reads null), rebuilding both
        /// the groups and the voices.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_groups != null && _sources != null && _sources[0] != null) return;
            _groups = new Dictionary<string, List<AudioClip>>();
            foreach (var clip in Resources.LoadAll<AudioClip>("SFX/Club"))
            {
                // Only the last dash splits group from variant, so "club-hit-rock-03" groups as
                // "club-hit-rock"; names with no dash, or a dash first, form their own group.
                var dash = clip.name.LastIndexOf('-');
                var group = dash > 0 ? clip.name.Substring(0, dash) : clip.name;
                if (!_groups.TryGetValue(group, out var clips))
                    _groups[group] = clips = new List<AudioClip>();
                clips.Add(clip);
            }
            Debug.Log($"[combat] club sfx loaded: {_groups.Count} groups");
            // The holder is hidden and survives scene loads, so one pool serves every scene.
            var holder = new GameObject("ClubAudio") { hideFlags = HideFlags.HideInHierarchy };
            Object.DontDestroyOnLoad(holder);
            _sources = new AudioSource[SourceCount];
            for (var i = 0; i < SourceCount; i++)
            {
                var child = new GameObject($"source-{i}");
                child.transform.SetParent(holder.transform);
                var source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Fully 3D, so each strike is heard from where it landed and fades out by 40
                // units.
                source.spatialBlend = 1f;
                source.maxDistance = MaxDistance;
                _sources[i] = source;
            }
        }
    }

    /// <summary>
    /// One world strike, kind-agnostic. The resolver routes it to whatever the struck
    /// collider belongs to: a strike receiver, a flesh proxy, a non-kinematic rigidbody,
    /// or plain world geometry.
    /// </summary>
    public readonly struct ClubStrike
    {
        public readonly Collider Target;
        public readonly Vector3 Point;
        /// <summary>The club's swing direction — the impulse axis for pushable bodies.</summary>
        public readonly Vector3 Direction;
        /// <summary>Area-effect push direction (perpendicular to the blow).</summary>
        public readonly Vector3 FlatDirection;
        /// <summary>Impulse applied to pushable bodies.</summary>
        public readonly float Impulse;
        /// <summary>Knockback speed handed to a living creature's own reaction.</summary>
        public readonly float Knockback;
        /// <summary>True when combat is routed elsewhere; non-cosmetic receivers are then
        /// skipped and no impulse is applied locally.</summary>
        public readonly bool Routed;

        /// <summary>
        /// All fields are set once here; the struct is readonly and passed by in-reference to
        /// receivers.
        /// </summary>
        public ClubStrike(Collider target, Vector3 point, Vector3 direction, Vector3 flatDirection,
            float impulse, float knockback, bool routed)
        {
            Target = target;
            Point = point;
            Direction = direction;
            FlatDirection = flatDirection;
            Impulse = impulse;
            Knockback = knockback;
            Routed = routed;
        }
    }

    /// <summary>One strike's feedback verdict, owned by the receiver that understood it.</summary>
    public readonly struct ClubStrikeResult
    {
        /// <summary>'creature' | 'member' | 'rigidbody' | 'world' | 'miss'.</summary>
        public readonly string Kind;
        /// <summary>Event label (target name or cause), when damage applied.</summary>
        public readonly string Label;
        public readonly bool Lethal;
        /// <summary>Impact sfx group: 'person' | 'rock' | 'tree' | 'bush'.</summary>
        public readonly string SfxCategory;
        /// <summary>Hurt voice group to play, or null when the body makes no hurt sound.</summary>
        public readonly string HurtVoice;
        /// <summary>World-struck: the club hit solid geometry.</summary>
        public readonly bool Thunk;

        /// <summary>
        /// Hurt voice defaults to none and thunk to false, so only world hits set thunk.
        /// </summary>
        public ClubStrikeResult(string kind, string label, bool lethal, string sfxCategory,
            string hurtVoice = null, bool thunk = false)
        {
            Kind = kind;
            Label = label;
            Lethal = lethal;
            SfxCategory = sfxCategory;
            HurtVoice = hurtVoice;
            Thunk = thunk;
        }
    }

    /// <summary>
    /// Bodies the club can strike: each struck collider routes to the receiver found on it
    /// or its parents, which decides how the strike applies.
    /// </summary>
    public abstract class ClubStrikeReceiver : MonoBehaviour
    {
        /// <summary>Applies the strike; the verdict drives feedback and logging.</summary>
        public abstract ClubStrikeResult ReceiveStrike(in ClubStrike strike);
    }

    /// <summary>
    /// Marks a strike receiver whose reaction is cosmetic only, so it still applies locally when
    /// combat is routed elsewhere.
    /// </summary>
    public interface ICosmeticStrikeReceiver
    {
    }

    /// <summary>
    /// Marks a flesh proxy: a connecting blow on it reads as a creature hit with person
    /// impact sound, but applies nothing.
    /// </summary>
    public sealed class ClubFleshTarget : MonoBehaviour
    {
    }

    /// <summary>
    /// Resolves a connecting strike by what was struck — a strike receiver, a flesh proxy,
    /// a pushable rigidbody, or world geometry (rocks, trees, bushes). Pushable bodies take
    /// the strike's impulse; world geometry thunks.
    /// </summary>
    public static class ClubStrikeResolver
    {
        /// <summary>Applies the strike; the verdict drives feedback and logging.</summary>
        /// <remarks>Plays the impact sound for every outcome, and the hurt voice when the
        /// verdict names one.</remarks>
        public static ClubStrikeResult Resolve(in ClubStrike strike)
        {
            // The verdict is computed first because it names the impact and hurt groups that play
            // next.
            var result = React(strike);
            ClubAudio.PlayImpact(result.SfxCategory, strike.Point);
            // A hurt voice plays only in addition to the impact sound, never instead of it.
            if (result.HurtVoice != null) ClubAudio.PlayHurt(result.HurtVoice, strike.Point);
            return result;
        }

        private static ClubStrikeResult React(in ClubStrike strike)
        {
            var collider = strike.Target;
            // The receiver may sit on any parent, so a hit on a child collider of a creature still
            // reaches it.
            var receiver = collider.GetComponentInParent<ClubStrikeReceiver>();
            if (receiver != null)
            {
                // Routed combat: only cosmetic receivers apply locally.
                if (!strike.Routed || receiver is ICosmeticStrikeReceiver)
                    return receiver.ReceiveStrike(in strike);
                // Under routed combat a non-cosmetic receiver still reports a non-lethal creature
                // hit, so local feedback plays without applying damage.
                Debug.Log($"[combat] club hit: {collider.name} (routed; receiver skipped)");
                return new ClubStrikeResult("creature", collider.name, false, "person");
            }
            if (collider.GetComponentInParent<ClubFleshTarget>() != null)
            {
                Debug.Log($"[combat] club hit: {collider.name} (proxy)");
                return new ClubStrikeResult("creature", collider.name, false, "person");
            }
            // Kinematic bodies fall through to world geometry and thunk instead of being pushed.
            var body = collider.attachedRigidbody;
            if (body != null && !body.isKinematic)
            {
                // Routed combat: the impulse is not applied locally.
                if (!strike.Routed) body.AddForce(strike.Direction * strike.Impulse, ForceMode.Impulse);
                Debug.Log($"[combat] club hit: {body.name} (impulse)");
                return new ClubStrikeResult("rigidbody", collider.name, false,
                    SurfaceCategory(collider.transform));
            }
            Debug.Log($"[combat] club thunk: {collider.name}");
            return new ClubStrikeResult("world", collider.name, false, SurfaceCategory(collider.transform), thunk: true);
        }

        /// <summary>The world strike's impact variant: the nearest named ancestor decides —
        /// tree/bush/rock — so the struck world object controls the sound.</summary>
        private static string SurfaceCategory(Transform struck)
        {
            // Walks from the struck transform up to the root; the first name matching any keyword
            // wins, checking tree words before rock words before bush words.
            for (Transform t = struck; t != null; t = t.parent)
            {
                var name = t.name.ToLowerInvariant();
                if (name.Contains("tree") || name.Contains("trunk") || name.Contains("palm") || name.Contains("log")) return "tree";
                if (name.Contains("rock") || name.Contains("stone") || name.Contains("boulder") || name.Contains("cliff")) return "rock";
                if (name.Contains("bush") || name.Contains("shrub") || name.Contains("fern")) return "bush";
            }
            // Objects with no recognised name anywhere up the chain sound like rock.
            return "rock";
        }
    }

    /// <summary>
    /// Aims a member's right arm and held club from a look direction. The arm pose is given
    /// as directions in look space (UpperArmAimDir / LowerArmAimDir / ClubAimDir), turned by
    /// the yaw rotation and the clamped look pitch; a strike swing dips the whole arm rig
    /// through the SwingPitch curve.
    /// </summary>
    [System.Serializable]
    public sealed class ClubSwingRig
    {
        /// <summary>
        /// These default directions are normalized before use, so only their direction matters, not
        /// their length.
        /// </summary>
        [Header("Arm pose (directions in look space)")]
        public Vector3 UpperArmAimDir = new Vector3(0.42f, -0.2f, 0.8f);
        public Vector3 LowerArmAimDir = new Vector3(0.28f, 0.3f, 0.9f);
        public Vector3 ClubAimDir = new Vector3(0.10f, 0.6f, 0.8f);
        public float PoseUpPitchLimit = 30f;
        public float PoseDownPitchLimit = 55f;

        [Header("Swing")]
        public float SwingDuration = 0.55f;
        /// <summary>
        /// Fraction of the swing at which the blow lands; at the 0.55 s default, 0.45 is about 0.25
        /// s in.
        /// </summary>
        [Range(0f, 1f)] public float StrikeTime = 0.45f;
        /// <summary>
        /// Dips the arm back 55 degrees at 22 percent of the swing, swings 70 forward by 55
        /// percent, and returns to rest at the end.
        /// </summary>
        public AnimationCurve SwingPitch = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.22f, -55f), new Keyframe(0.55f, 70f), new Keyframe(1f, 0f));

        private Transform _upperArm;
        private Transform _lowerArm;
        private Transform _hand;
        private Transform _club;
        // Club model, cached once at bind so aiming reads cached transforms.
        private Transform _clubMesh;
        private Renderer _clubRenderer;
        private Vector3 _clubLocalAxis;
        public bool IsBound => _upperArm != null && _lowerArm != null && _hand != null;

        /// <summary>
        /// Earlier bindings are kept when a bone is not found, so rebinding to a different rig can
        /// mix old and new bones.
        /// </summary>
        public bool TryBind(Animator animator)
        {
            if (animator == null) return false;
            foreach (var t in animator.GetComponentsInChildren<Transform>(true))
            {
                // Exact bone names; the club is the first active transform named like one.
                if (t.name == "UpperArm.R") _upperArm = t;
                else if (t.name == "LowerArm.R") _lowerArm = t;
                else if (t.name == "Hand.R") _hand = t;
                else if (_club == null && t.name.ToLowerInvariant().Contains("club") && t.gameObject.activeInHierarchy)
                    _club = t;
            }
            // The club axis must be found before aiming; if the club has no usable mesh it is
            // dropped and only the arm is aimed.
            FindClubAxis();
            return IsBound;
        }

        /// <summary>Places the arm rig off the look pose. The yaw rotation sets the heading;
        /// the clamped look pitch is the only lean.</summary>
        public void ApplyPose(Quaternion yawRotation, float pitchDegrees, float swingT)
        {
            if (!IsBound) return;
            // Up is negative pitch: looking 80 degrees down clamps to 55, 50 up clamps to -30.
            var clamped = Mathf.Clamp(pitchDegrees, -PoseUpPitchLimit, PoseDownPitchLimit);
            var look = yawRotation * Quaternion.Euler(clamped, 0f, 0f);
            // A negative swingT means no swing in progress and adds no dip.
            var swingPitch = swingT >= 0f ? SwingPitch.Evaluate(swingT) : 0f;
            // The swing turns about the look's right axis, so it dips along the current heading.
            var pose = Quaternion.AngleAxis(swingPitch, look * Vector3.right);
            // Upper arm first, then lower arm, then club: each aim reads child positions already
            // moved by the parent's aim this frame.
            AimBone(_upperArm, _lowerArm, pose * (look * UpperArmAimDir.normalized));
            AimBone(_lowerArm, _hand, pose * (look * LowerArmAimDir.normalized));
            AimClub(pose * (look * ClubAimDir.normalized));
        }

        /// <summary>Rotates a bone so its bone-to-child direction points along worldDir (world
        /// aiming through any parent rotation already applied this frame).</summary>
        public static void AimBone(Transform bone, Transform child, Vector3 worldDir)
        {
            var current = child.position - bone.position;
            // A bone sitting on its child has no direction to turn.
            if (current.sqrMagnitude < 1e-6f) return;
            bone.rotation = Quaternion.FromToRotation(current.normalized, worldDir) * bone.rotation;
        }

        private void AimClub(Vector3 worldDir)
        {
            if (_club == null || _clubMesh == null) return;
            var axis = _clubMesh.TransformDirection(_clubLocalAxis);
            // The mesh axis sign is arbitrary; it is flipped to point from the hand toward the
            // club's bounds centre, so the head, not the grip, follows worldDir.
            if (Vector3.Dot(axis, _clubRenderer.bounds.center - _hand.position) < 0f) axis = -axis;
            _club.rotation = Quaternion.FromToRotation(axis.normalized, worldDir) * _club.rotation;
        }

        private void FindClubAxis()
        {
            if (_club == null) return;
            Mesh mesh = null;
            if (_club.GetComponentInChildren<MeshFilter>() is { } meshFilter)
            {
                mesh = meshFilter.sharedMesh;
                _clubMesh = meshFilter.transform;
                _clubRenderer = meshFilter.GetComponent<Renderer>();
            }
            else if (_club.GetComponentInChildren<SkinnedMeshRenderer>() is { } skinned)
            {
                mesh = skinned.sharedMesh;
                _clubMesh = skinned.transform;
                _clubRenderer = skinned;
            }
            if (mesh == null || _clubRenderer == null) { _club = null; return; }
            var size = mesh.bounds.size;
            // The club's longest local bounds axis is taken as its length, with ties going x then
            // y then z.
            _clubLocalAxis = size.x >= size.y && size.x >= size.z ? Vector3.right
                : size.y >= size.z ? Vector3.up : Vector3.forward;
        }
    }
}
