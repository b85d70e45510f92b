// Stand-in for the Unity engine: the host that runs the frames (Start/Update/coroutines/LateUpdate/OnGUI, deferred destroys), makes the default scene and shuts down.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Player")]

namespace UnityEngine
{
    public static class StandInHost
    {
        static volatile bool s_QuitRequested;
        static int s_MainThreadId;
        internal static long StartTimestamp;
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Sorted;
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();

        public static bool QuitRequested { get => s_QuitRequested; internal set => s_QuitRequested = value; }

#pragma warning disable CA2255 // the engine's clocks and main thread start when the engine is loaded
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Initialize()
        {
            s_MainThreadId = Environment.CurrentManagedThreadId;
            StartTimestamp = Stopwatch.GetTimestamp();
            // As in the engine, an await on the main thread resumes there, at the next frame start.
            System.Threading.SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        static readonly MainThreadContext s_Context = new MainThreadContext();

        sealed class MainThreadContext : System.Threading.SynchronizationContext
        {
            public override void Post(System.Threading.SendOrPostCallback callback, object state) => StandInHost.Post(() => callback(state));
            public override System.Threading.SynchronizationContext CreateCopy() => this;
        }

        // The thread that runs the frames (the one that loaded the engine, until a frame is run elsewhere).
        internal static bool IsMainThread => Environment.CurrentManagedThreadId == s_MainThreadId;

        // Runs the action on the main thread at the next frame start (from any thread).
        internal static void Post(Action action) => s_Posted.Enqueue(action);

        internal static void Guard(Action action, Object context)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e, context); }
        }

        static object Call(MethodInfo method, MonoBehaviour target)
        {
            try { return target.m_Messages.Call(method, target); }
            catch (Exception e) { Debug.LogException(e, target); return null; }
        }

        public static void LoadDefaultScene()
        {
            s_MainThreadId = Environment.CurrentManagedThreadId;
            var camera = new GameObject("Main Camera");
            camera.transform.position = new Vector3(0f, 1f, -10f);
            camera.AddComponent<Camera>();
            Time.LevelLoaded();
        }

        public static void RunFrame()
        {
            // One frame at a time, as on the engine's one main thread. Awaits begun in a frame resume on the frames,
            // also when the caller's thread has a context of its own.
            lock (s_Context)
            {
                var previous = System.Threading.SynchronizationContext.Current;
                System.Threading.SynchronizationContext.SetSynchronizationContext(s_Context);
                try { RunFrameOnMainThread(); }
                finally { System.Threading.SynchronizationContext.SetSynchronizationContext(previous); }
            }
        }

        /// <summary>
        /// Unlike Unity's player loop, a frame here runs no FixedUpdate and no physics step.
        /// </summary>
        static void RunFrameOnMainThread()
        {
            s_MainThreadId = Environment.CurrentManagedThreadId;
            Time.BeginFrame();
            for (int n = s_Posted.Count; n > 0 && s_Posted.TryDequeue(out var action); n--) Guard(action, null);
            Guard(InputSystem.StandInInput.BeginFrame, null);
            RunStarts();
            foreach (var mb in Sorted()) if (mb.m_Messages.Update != null && Ready(mb)) Call(mb.m_Messages.Update, mb);
            StepCoroutines();
            foreach (var mb in Sorted()) if (mb.m_Messages.LateUpdate != null && Ready(mb)) Call(mb.m_Messages.LateUpdate, mb);
            Guard(StandInGui.BeginOnGui, null);
            try { foreach (var mb in Sorted()) if (mb.m_Messages.OnGUI != null && Ready(mb)) Call(mb.m_Messages.OnGUI, mb); }
            finally { Guard(StandInGui.EndOnGui, null); }
            FlushDestroys();
        }

        public static void RunQuitting()
        {
            foreach (var mb in Sorted())
                if (mb.m_Messages.OnApplicationQuit != null && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                    Call(mb.m_Messages.OnApplicationQuit, mb);
            Application.RaiseQuitting();
            foreach (var go in AllGameObjects()) if (!go.m_Destroyed && go.transform.m_Parent == null) go.DestroyNow();
            FlushDestroys();
            s_Coroutines.Clear();
        }

        static bool Ready(MonoBehaviour mb) => mb.m_Started && mb.m_OnEnabled && !mb.m_Destroyed;

        // Start for every enabled behaviour not yet started (again for those that these Starts add).
        static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (var mb in Sorted())
                {
                    if (mb.m_Started || mb.m_Destroyed || !mb.m_OnEnabled) continue;
                    mb.m_Started = true;
                    any = true;
                    if (mb.m_Messages.Start == null) continue;
                    if (Call(mb.m_Messages.Start, mb) is System.Collections.IEnumerator routine && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                        mb.StartCoroutine(routine);
                }
                if (!any) break;
            }
        }

        static void StepCoroutines()
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.activeInHierarchy) { co.Stop(); continue; }
                if (co.Ready()) co.Step();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static void FlushDestroys()
        {
            for (int pass = 0; pass < 64 && s_DestroyQueue.Count > 0; pass++)
            {
                var batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (var o in batch) if (!o.m_Destroyed) o.DestroyNow();
            }
        }

        static MonoBehaviour[] Sorted() => s_Sorted ??= s_Behaviours.OrderBy(b => b.m_Messages.Order).ToArray();

        internal static void QueueDestroy(Object obj) => s_DestroyQueue.Add(obj);
        internal static void RegisterGameObject(GameObject go) => s_GameObjects.Add(go);
        internal static void UnregisterGameObject(GameObject go) => s_GameObjects.Remove(go);
        internal static GameObject[] AllGameObjects() => s_GameObjects.ToArray();
        internal static void RegisterBehaviour(MonoBehaviour mb) { s_Behaviours.Add(mb); s_Sorted = null; }
        internal static void UnregisterBehaviour(MonoBehaviour mb) { s_Behaviours.Remove(mb); s_Sorted = null; }
        internal static void AddCoroutine(Coroutine co) => s_Coroutines.Add(co);

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_Coroutines) if (co.m_Owner == owner) co.Stop();
        }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.m_Components) if (c is T t) list.Add(t);
            }
            return list;
        }
    }
}
