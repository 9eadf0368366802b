// Stand-in for Unity's UnityEngine.Coroutine, YieldInstruction and the yield instructions the game uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        // Nested IEnumerators run as children: the innermost one is stepped first.
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object waitingOn;
        internal int waitFrame;
        internal float waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
        }

        // Steps the routine until it yields something to wait on, ends or throws.
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Stop();
                    Debug.WriteException(ex);
                    return;
                }
                if (done)
                    return;
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                        done = true;
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator child)
                {
                    stack.Push(child);
                    continue;
                }
                waitingOn = cur;
                waitFrame = UnityStandIn.Engine.FrameCount;
                if (cur is WaitForSeconds w)
                    waitUntil = Time.unscaledTime + w.seconds;
                return;
            }
        }

        // Whether the routine may go on in the coroutine phase of the current frame (end-of-frame waits excepted).
        internal bool Ready()
        {
            switch (waitingOn)
            {
                case WaitForEndOfFrame _:
                    return false;
                case WaitForSeconds _:
                    // Time.timeScale stays 1 in this stand-in, so game time is real time.
                    return Time.unscaledTime >= waitUntil;
                case Coroutine c:
                    return c.done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return waitFrame < UnityStandIn.Engine.FrameCount;
            }
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float time;
        float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            this.time = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                    waitUntil = Time.realtimeSinceStartup + time;
                if (Time.realtimeSinceStartup < waitUntil)
                    return true;
                waitUntil = -1f;
                return false;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        // Set by a background transfer, read by the frame loop.
        internal volatile bool done;

        public bool isDone => done;

        /// <summary>
        /// Until the operation is done this reads Progress(), which is 0 unless a subclass
        /// overrides it. Unity instead reports how far the real load or transfer has gone.
        /// </summary>
        public float progress => isDone ? 1f : Progress();

        internal virtual float Progress() => 0f;
    }
}
