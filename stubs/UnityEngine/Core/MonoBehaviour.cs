// Stands in for Unity's MonoBehaviour.
// Messages (Awake, OnEnable, Start, Update, ...) are found by name and called by reflection, private
// methods included, as the engine does (see EngineState).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Engine-side state of the messages already sent.
        internal bool awoken;
        internal bool enableSent;
        internal bool started;

        // Runs the routine now up to its first yield; returns null (and logs) on an inactive object.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("Coroutine continue failure: the routine is null.");
                return null;
            }
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return CoroutineScheduler.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) CoroutineScheduler.Stop(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (Coroutine c in CoroutineScheduler.Running(this))
            {
                if (ReferenceEquals(c.routine, routine)) CoroutineScheduler.Stop(c);
            }
        }

        public void StopAllCoroutines()
        {
            CoroutineScheduler.StopAll(this);
        }

        // Calls the named method after time seconds of scaled time.
        public void Invoke(string methodName, float time)
        {
            EngineState.AddInvoke(this, methodName, time, -1f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            EngineState.AddInvoke(this, methodName, time, repeatRate);
        }
    }
}
