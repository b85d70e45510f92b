// Stand-in for the Unity engine: the object model's base (names, ids, Destroy at the end of the frame, Unity's rule that a destroyed object equals null, Instantiate, Find*ObjectByType).
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_NextId;
        int m_InstanceId = Interlocked.Increment(ref s_NextId);
        string m_Name = "";
        internal bool m_Destroyed, m_DestroyQueued;

        public Object() { }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;
        public override int GetHashCode() => m_InstanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // Destroy is deferred to the end of the frame, as in play mode; DestroyImmediate destroys now.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.m_DestroyQueued) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.m_DestroyQueued = true;
            StandInHost.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            obj.DestroyNow();
        }

        // There is one scene and it is never unloaded: every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => m_Destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays);

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go, parent, worldPositionStays, null);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                GameObject.CloneTree(c.gameObject, parent, worldPositionStays, map);
                return map[c];
            }
            // An object that is neither a GameObject nor a Component, such as a ScriptableObject,
            // is copied shallowly here, so its reference fields are shared with the original;
            // Unity copies its serialized data instead.
            var copy = (Object)original.MemberwiseClone();
            copy.m_InstanceId = Interlocked.Increment(ref s_NextId);
            copy.m_DestroyQueued = false;
            copy.m_Name = original.m_Name + "(Clone)";
            return copy;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in StandInHost.FindAll<T>(false)) return o;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            StandInHost.FindAll<T>(false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            StandInHost.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }

    public class ScriptableObject : Object { }
}
