/*
 * Base component that, on enable, hides its highlight target and asks the onboarding manager to
 * auto-complete that target's sequence by Id. Subclasses override OnEnable so this only happens
 * when a condition holds.
 */
using UnityEngine;

namespace SyleRio.Onboarding
{
    public class AutoCompleteSequence : MonoBehaviour
    {
        [SerializeField] protected OnboardingHighlightTarget HighlightTarget;
        private bool _hasBeenCompleted;

        protected virtual void OnEnable()
        {
            AutoComplete();
        }

        protected void AutoComplete()
        {
            // A per-instance flag, so re-enabling the object never reports the same target twice.
            if (_hasBeenCompleted)
            {
                return;
            }

            _hasBeenCompleted = true;
            DisableHighlightTarget();
            Singleton<OnboardingManager>.Instance.AutoCompleteHighlightSequence(HighlightTarget.Id);
        }

        protected virtual void DisableHighlightTarget()
        {
            HighlightTarget.SetActive(false);
        }
    }
}
