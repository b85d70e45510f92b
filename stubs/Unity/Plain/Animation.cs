// Stand-in for the Unity engine: animators and legacy animations hold their parameters and states and animate nothing (no avatar, no clips).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum HumanBodyBones { LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18 }

    public class RuntimeAnimatorController : Object
    {
        protected RuntimeAnimatorController() { }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        /// <summary>
        /// This is always false, which fits GetBoneTransform always giving null. In Unity it is
        /// true when the animator has a humanoid avatar, and bones then resolve to their
        /// transforms.
        /// </summary>
        public bool isHuman => false;

        public static int StringToHash(string name) => PlainCrc32.Hash(name);

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetInteger(string name, int value) => _ints[StringToHash(name)] = value;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));
    }

    public sealed class AnimationState
    {
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public WrapMode wrapMode { get; set; } = WrapMode.Default;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> _states = new List<AnimationState>();
        public IEnumerator GetEnumerator() => _states.GetEnumerator();
        // No clip is loaded here, so nothing starts.
        public bool Play() => false;
    }
}
