// Stand-in for the engine's MonoBehaviour: script components with coroutines and Invoke, run by the frame loop.
using System.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Hands coroutines and Invoke calls to Engine, which runs them from its frame loop. Each
    /// Coroutine keeps a stack of enumerators, so a yielded IEnumerator runs nested inside its
    /// caller, and records what it waits on. Ready tells whether it may resume in the regular pass
    /// of a frame. Advance steps the top enumerator until the next wait; an exception is logged and
    /// stops the routine.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        // Runs the routine at once up to its first yield; the frame loop resumes it. Needs an active object.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            Engine.AddCoroutine(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(this, routine);

        public void StopAllCoroutines() => Engine.StopCoroutines(this, null);

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Engine.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);

        public bool IsInvoking() => Engine.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
    }

    public class YieldInstruction
    {
    }

    // A running routine: a stack of enumerators (nested routines run inside their parent) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal bool finished;
        internal object waitFor;
        internal int resumeFrame;
        internal float resumeTime;
        internal bool atEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => stack.Count > 0 && ReferenceEquals(stack.ToArray()[stack.Count - 1], routine);

        internal void Stop()
        {
            finished = true;
            stack.Clear();
        }

        // Whether the routine may go on in the regular (after Update) pass of this frame.
        internal bool Ready()
        {
            if (finished || atEndOfFrame || Time.frameCount < resumeFrame) return false;
            switch (waitFor)
            {
                case WaitForSeconds w: return Time.time >= resumeTime - 1e-4f;
                case Coroutine c: return c.finished;
                default: return true;
            }
        }

        internal void Advance()
        {
            atEndOfFrame = false;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    Debug.LogError(e);
                    Stop();
                    return;
                }
                if (finished) return;
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitFor = current;
                resumeFrame = Time.frameCount + 1;
                if (current is WaitForSeconds seconds) resumeTime = Time.time + seconds.m_Seconds;
                else if (current is WaitForEndOfFrame)
                {
                    atEndOfFrame = true;
                    resumeFrame = Engine.InFrameBeforeEnd ? Time.frameCount : Time.frameCount + 1;
                }
                return;
            }
            finished = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
