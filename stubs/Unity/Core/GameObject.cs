// Stand-in for the Unity engine: GameObject (components, activity, lookup by name, primitives, cloning for Instantiate).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        readonly Transform m_Transform;
        bool m_ActiveSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = (Transform)CreateComponent(typeof(Transform));
            StandInHost.RegisterGameObject(this);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                var p = m_Transform.m_Parent;
                return p == null || p.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // Unity throws MissingReferenceException on a destroyed GameObject, but this stub
            // returns silently.
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            RefreshTree();
        }

        internal void RefreshTree()
        {
            foreach (var c in m_Components.ToArray()) c.RefreshState();
            foreach (var child in m_Transform.m_Children.ToArray()) child.m_GameObject.RefreshTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // Unity throws MissingReferenceException here. This stub throws
            // InvalidOperationException with the same message, so a catch written for Unity's type
            // will not catch it.
            if (m_Destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent: cannot add a component of type " + componentType + " to " + name);
                return null;
            }
            foreach (var required in componentType.GetCustomAttributes<RequireComponent>(true))
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var c = CreateComponent(componentType);
            c.RefreshState();
            return c;
        }

        // Makes the component and attaches it without running any message.
        internal Component CreateComponent(Type type)
        {
            Component c;
            Component.s_Constructing = this;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Throw(e.InnerException); throw; }
            finally { Component.s_Constructing = null; }
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) StandInHost.RegisterBehaviour(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var go in Walk(this))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var go in Walk(this))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Depth first, the object itself first.
        internal static IEnumerable<GameObject> Walk(GameObject root)
        {
            yield return root;
            foreach (var child in root.m_Transform.m_Children.ToArray())
                foreach (var go in Walk(child.m_GameObject)) yield return go;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Unity gives a sphere a SphereCollider and a plane or quad a MeshCollider. This stub
            // gives every type except Cube a CapsuleCollider, and the mesh is a new Mesh named
            // after the type, not Unity's built-in primitive mesh.
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    var sphere = go.AddComponent<CapsuleCollider>();
                    sphere.radius = 0.5f; sphere.height = 1f;
                    break;
                default:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.radius = 0.5f; capsule.height = 2f;
                    break;
            }
            return go;
        }

        // An active GameObject by name, or by a path of names ("Parent/Child", "/Root/Child").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.Split('/');
            bool rooted = name.StartsWith("/");
            foreach (var go in StandInHost.AllGameObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                var t = go.m_Transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0 && match; i--)
                {
                    if (i == 0 && rooted) break;
                    t = t.m_Parent;
                    match = t != null && t.m_GameObject.name == parts[i];
                }
                if (match && (!rooted || t.m_Parent == null)) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            var components = m_Components.ToArray();
            for (int i = components.Length - 1; i >= 0; i--) if (!(components[i] is Transform)) components[i].DestroyNow();
            m_Transform.Detach();
            m_Transform.m_Destroyed = true;
            m_Components.Clear();
            m_Destroyed = true;
            StandInHost.UnregisterGameObject(this);
        }

        // Instantiate: the hierarchy is copied first (components with their public and [SerializeField] fields, engine
        // components with all their fields, references inside the copied hierarchy pointing at the copies), then parented,
        // then woken up.
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, Dictionary<Object, Object> map)
        {
            map ??= new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CopyObjects(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            if (parent != null)
            {
                if (worldPositionStays)
                {
                    root.m_Transform.Attach(parent);
                    root.m_Transform.SetPositionAndRotation(original.m_Transform.position, original.m_Transform.rotation);
                }
                else root.m_Transform.Attach(parent);
            }
            else
            {
                root.m_Transform.localPosition = original.m_Transform.position;
                root.m_Transform.localRotation = original.m_Transform.rotation;
            }
            root.RefreshTree();
            return root;
        }

        static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(source.name) { hideFlags = source.hideFlags };
            copy.m_ActiveSelf = source.m_ActiveSelf;
            map[source] = copy;
            map[source.m_Transform] = copy.m_Transform;
            copy.m_Transform.localPosition = source.m_Transform.localPosition;
            copy.m_Transform.localRotation = source.m_Transform.localRotation;
            copy.m_Transform.localScale = source.m_Transform.localScale;
            foreach (var c in source.m_Components)
            {
                if (c is Transform) continue;
                var cc = copy.CreateComponent(c.GetType());
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (var child in source.m_Transform.m_Children)
                CopyObjects(child.m_GameObject, map, pairs).m_Transform.Attach(copy.m_Transform);
            return copy;
        }

        static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            bool script = source is MonoBehaviour;
            for (var t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (script && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    object value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) value = mapped;
                    // Values are assigned as they are, so a list, array or other reference held in
                    // a field is shared by the original and the clone. Fields of types Unity does
                    // not serialize, such as Dictionary, are copied too, whereas Unity deep-copies
                    // the serialized data and skips the rest.
                    f.SetValue(target, value);
                }
            }
            if (source is Behaviour b) ((Behaviour)target).m_Enabled = b.m_Enabled;
        }
    }
}
