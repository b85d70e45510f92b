// Stand-in for the Unity engine: coroutines and what they wait on (next frame, scaled or real seconds, an AsyncOperation, a nested routine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_IsDone;
        Action<AsyncOperation> m_Completed;

        internal AsyncOperation() { }

        public bool isDone => m_IsDone;

        // A handler added after completion runs at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) StandInHost.Guard(() => value(this), null); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        // Marks the operation done; from another thread the change (and `completed`) happens at the next frame start.
        internal void SetDone()
        {
            if (StandInHost.IsMainThread) Finish();
            else StandInHost.Post(Finish);
        }

        void Finish()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            var handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList()) StandInHost.Guard(() => h(this), null);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        object m_Wait;
        int m_YieldFrame;
        double m_Until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop() { m_Done = true; m_Stack.Clear(); }

        internal bool Ready()
        {
            if (m_Done || Time.frameCount <= m_YieldFrame) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= m_Until;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartupAsDouble >= m_Until;
                case AsyncOperation op: return op.isDone;
                case Coroutine co: return co.m_Done;
                default: return true;
            }
        }

        // Runs the routine to its next yield; a yielded IEnumerator runs nested at once, its caller going on when it ends.
        internal void Step()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { m_Done = true; return; }
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Stop();
                    return;
                }
                if (m_Done) return;
                if (!moved) { m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_Stack.Push(nested); continue; }
                m_Wait = y;
                m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds ws) m_Until = Time.timeAsDouble + ws.m_Seconds;
                else if (y is WaitForSecondsRealtime wr) m_Until = Time.realtimeSinceStartupAsDouble + wr.m_Seconds;
                return;
            }
        }
    }
}
