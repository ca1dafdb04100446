/*
 * Destroys the animated object when its animator exits the state that carries this behaviour.
 */
using UnityEngine;

public class B2B2CRequestFadeOutEvent : StateMachineBehaviour
{
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Destroy(animator.gameObject);
    }
}
