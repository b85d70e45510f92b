// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (the lifecycle messages found by reflection, coroutines).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_OnEnabled;

        public Component() { m_GameObject = s_Constructing; s_Constructing = null; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // Lifecycle as the engine drives it; MonoBehaviour turns these into the script's messages.
        internal virtual bool EnabledSelf => true;
        internal virtual void StandInAwake() { }
        internal virtual void StandInEnable() { }
        internal virtual void StandInDisable() { }
        internal virtual void StandInDestroy() { }

        // Brings Awake/OnEnable/OnDisable up to date with the GameObject's activity and the enabled flag.
        internal void RefreshState()
        {
            if (m_Destroyed || m_GameObject == null) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                StandInHost.Guard(StandInAwake, this);
                if (m_Destroyed) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool want = active && m_Awoken && EnabledSelf;
            if (want && !m_OnEnabled)
            {
                m_OnEnabled = true;
                StandInHost.Guard(StandInEnable, this);
            }
            else if (!want && m_OnEnabled)
            {
                m_OnEnabled = false;
                StandInHost.Guard(StandInDisable, this);
            }
            if (!m_GameObject.activeInHierarchy && this is MonoBehaviour mb) StandInHost.StopCoroutines(mb);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (m_OnEnabled) { m_OnEnabled = false; StandInHost.Guard(StandInDisable, this); }
            if (m_Awoken) StandInHost.Guard(StandInDestroy, this);
            m_Destroyed = true;
            if (this is MonoBehaviour mb) { StandInHost.StopCoroutines(mb); StandInHost.UnregisterBehaviour(mb); }
            m_GameObject?.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; RefreshState(); }
        }

        public bool isActiveAndEnabled => m_OnEnabled && !m_Destroyed;

        internal override bool EnabledSelf => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly MessageSet m_Messages;
        internal bool m_Started;

        public MonoBehaviour() { m_Messages = MessageSet.For(GetType()); }

        internal override void StandInAwake() => m_Messages.Call(m_Messages.Awake, this);
        internal override void StandInEnable() => m_Messages.Call(m_Messages.OnEnable, this);
        internal override void StandInDisable() => m_Messages.Call(m_Messages.OnDisable, this);
        internal override void StandInDestroy() => m_Messages.Call(m_Messages.OnDestroy, this);

        /// <summary>
        /// Only the IEnumerator overload exists here. Unity can also start a coroutine by method
        /// name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("Coroutine continue failure: the routine is null"); return null; }
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            StandInHost.AddCoroutine(co);
            co.Step();
            return co;
        }

        /// <summary>
        /// Only the Coroutine overload exists here. Unity can also stop a coroutine by IEnumerator
        /// or by method name, and has StopAllCoroutines.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
    }

    // The messages a MonoBehaviour type declares (private ones too, and those of its base classes).
    internal sealed class MessageSet
    {
        static readonly ConcurrentDictionary<Type, MessageSet> s_Cache = new ConcurrentDictionary<Type, MessageSet>();
        /// <summary>
        /// Only these messages are looked up, and only in their parameterless form. A script's
        /// FixedUpdate, OnApplicationPause or OnApplicationFocus gets no MethodInfo here, though
        /// Unity calls them.
        /// </summary>
        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        internal int Order;

        internal static MessageSet For(Type type) => s_Cache.GetOrAdd(type, t => new MessageSet(t));

        MessageSet(Type t)
        {
            Awake = Find(t, "Awake"); OnEnable = Find(t, "OnEnable"); Start = Find(t, "Start");
            Update = Find(t, "Update"); LateUpdate = Find(t, "LateUpdate"); OnGUI = Find(t, "OnGUI");
            OnDisable = Find(t, "OnDisable"); OnDestroy = Find(t, "OnDestroy"); OnApplicationQuit = Find(t, "OnApplicationQuit");
            var order = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            Order = order != null ? order.m_Order : 0;
        }

        static MethodInfo Find(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                var m = k.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m == null || m.IsAbstract || m.ContainsGenericParameters) continue;
                if (m.ReturnType == typeof(void) || (name == "Start" && m.ReturnType == typeof(IEnumerator))) return m;
            }
            return null;
        }

        internal object Call(MethodInfo method, MonoBehaviour target) =>
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}
