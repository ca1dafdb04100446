/*
 * Plain holder for one onboarding request: the trigger and parameters sent to the server, a bypass
 * flag, and the callbacks that EventSequenceManager hands to OnboardingManager when it shows the
 * reply.
 */
using System;
using System.Collections.Generic;

namespace SyleRio.Onboarding
{
    public class EventSequence
    {
        public readonly SequenceTrigger Trigger;
        public Dictionary<string, object> Parameters;
        public bool IsBypassCount;
        public Action OnStart;
        public Action OnShowPopup;
        public Action<bool> OnClose;
        public Action<OnboardingManager.OnboardingEvents> PrimaryButton;
        public Action<OnboardingManager.OnboardingEvents> SecondaryButton;
        public Action<int> OnOptionSelect;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public Action[] OnActionList = new Action[] { };

        public EventSequence(SequenceTrigger trigger)
        {
            Trigger = trigger;
        }
    }
}
