// Stands in for Unity's Animation, AnimationState, Animator, AnimatorStateInfo and StateMachineBehaviour: plain holders; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A state is made on first use of its name; with no clips its length is 0.
    /// </summary>
    public sealed class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        private string playing;

        public AnimationState this[string name]
        {
            get
            {
                if (!states.TryGetValue(name, out AnimationState state))
                {
                    state = new AnimationState(name);
                    states[name] = state;
                }
                return state;
            }
        }

        public bool Play(string animation)
        {
            playing = this[animation].name;
            return true;
        }
    }

    public sealed class AnimationState
    {
        internal AnimationState(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public float time { get; set; }

        public float speed { get; set; } = 1f;

        public float length
        {
            get { return 0f; }
        }
    }

    /// <summary>
    /// Triggers set are kept until reset; no controller runs them.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        private readonly HashSet<string> triggers = new HashSet<string>();

        public void SetTrigger(string name)
        {
            triggers.Add(name);
        }
    }

    public struct AnimatorStateInfo
    {
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }
    }
}
