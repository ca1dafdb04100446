// Stands in for Unity's coroutine scheduler (engine internals, no public Unity name).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class CoroutineScheduler
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            running.Add(c);
            // Unity logs an error and does not start a coroutine on an inactive object. Here this
            // first step just finishes it silently.
            Advance(c);
            return c;
        }

        internal static List<Coroutine> Running(MonoBehaviour owner)
        {
            List<Coroutine> result = new List<Coroutine>();
            foreach (Coroutine c in running)
            {
                if (c.owner == (object)owner && !c.finished) result.Add(c);
            }
            return result;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.finished) return;
            Finish(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Running(owner))
            {
                Finish(c);
            }
        }

        // Runs the coroutine until it yields something to wait on, or ends.
        private static void Advance(Coroutine c)
        {
            c.waitingOn = null;
            while (!c.finished)
            {
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
                {
                    Finish(c);
                    return;
                }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.finished) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    // Nested IEnumerators (CustomYieldInstruction too) run in place and are checked at once.
                    c.stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other)
                {
                    if (other.finished) continue;
                    other.waiters.Add(c);
                }
                else if (current is WaitForSeconds seconds)
                {
                    c.resumeTime = Time.time + seconds.m_Seconds;
                }
                c.waitingOn = current;
                c.yieldFrame = Time.frameCount;
                return;
            }
        }

        private static void Finish(Coroutine c)
        {
            c.finished = true;
            c.stack.Clear();
            running.Remove(c);
            List<Coroutine> waiters = new List<Coroutine>(c.waiters);
            c.waiters.Clear();
            foreach (Coroutine waiter in waiters)
            {
                if (!waiter.finished && waiter.waitingOn == c) Advance(waiter);
            }
        }

        private static bool IsReady(Coroutine c)
        {
            object w = c.waitingOn;
            if (w is WaitForEndOfFrame || w is Coroutine) return false;
            if (w is WaitForSeconds) return Time.time >= c.resumeTime;
            if (w is AsyncOperation op) return op.isDone;
            // yield null and anything else: the next frame.
            return c.yieldFrame < Time.frameCount;
        }

        // After Update: resumes what waits on a frame, on time or on an operation.
        internal static void RunUpdatePhase()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.finished) continue;
                if (IsReady(c)) Advance(c);
            }
        }

        internal static void RunEndOfFramePhase()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.finished && c.waitingOn is WaitForEndOfFrame) Advance(c);
            }
        }

        // Stops the coroutines of destroyed behaviours and of inactive objects.
        internal static void StopDead()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.finished && (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)) Finish(c);
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine c in running) c.finished = true;
            running.Clear();
        }
    }
}
