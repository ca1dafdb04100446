// Stands in for Unity's yield instructions and AsyncOperation.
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
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        // The routine and the nested IEnumerators it yielded, innermost on top.
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal object waitingOn;
        internal float resumeTime;
        internal int yieldFrame;
        internal bool finished;

        internal Coroutine() { }
    }

    // Waits on scaled time (Time.time), from the moment it is yielded.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // A coroutine yielding it waits, checked once a frame, while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset() { }
    }

    // Waits on unscaled time (Time.realtimeSinceStartup), from the moment it is first checked.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntilTime = -1f;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntilTime < 0f)
                {
                    waitUntilTime = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < waitUntilTime;
                if (!wait)
                {
                    Reset();
                }
                return wait;
            }
        }

        public override void Reset() { waitUntilTime = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }

        public override bool keepWaiting => m_Predicate();
    }

    // A coroutine yielding it waits until isDone. Subclasses (web requests) override isDone/progress
    // and call InvokeCompletionEvent when they finish.
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        private bool completionRaised;
        internal bool done;
        internal float currentProgress;
        private bool activationAllowed = true;

        public AsyncOperation() { }

        public virtual bool isDone => done;

        public virtual float progress => currentProgress;

        // Scene loads stop at progress 0.9 while this is false.
        public bool allowSceneActivation
        {
            get => activationAllowed;
            set => activationAllowed = value;
        }

        // A handler added after completion is called at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (completionRaised)
                {
                    value?.Invoke(this);
                    return;
                }
                completedHandlers += value;
            }
            remove { completedHandlers -= value; }
        }

        internal void InvokeCompletionEvent()
        {
            if (completionRaised) return;
            completionRaised = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }
}
