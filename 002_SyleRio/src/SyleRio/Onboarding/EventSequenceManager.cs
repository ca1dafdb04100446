/*
 * Static dispatcher that posts an EventSequence to the onboarding API and shows what comes back.
 * TriggerEvent puts the trigger, bypass flag and dashboard mode in the query and sends the
 * parameters as a JSON body, counting calls in flight in RunningOnboardingCalls. A reply may show
 * one popup plus any number of highlights. When no popup is shown, the next queued sequence is
 * sent and OnClose reports whether anything came back.
 */
using System;
using System.Collections.Generic;

namespace SyleRio.Onboarding
{
    internal static class EventSequenceManager
    {
        /// <summary>
        /// Sequences waiting for a reply that opens no popup; TriggerPopupEventQueue sends them one
        /// at a time, and any reply that opens a popup discards the rest.
        /// </summary>
        private static Queue<EventSequence> PopupEventQueue = new Queue<EventSequence>();
        public static int RunningOnboardingCalls;
        public static void TriggerEvent(EventSequence sequence)
        {
            // Snapshot used to detect a new login while this request was in flight.
            int initialLoginCount = DataManager.Instance.LoginCount;
            RunningOnboardingCalls += 1;
            // On error only the counter is decremented; OnClose is not called and the queue is
            // left as it is.
            DataManager.Instance.RunCoroutine(APIUtils.POST_API_Call<OnboardingData>(DataManager.Instance, 
                $"Account/GetOnboardingSequence&trigger={sequence.Trigger}" +
                $"&isBypassCount={sequence.IsBypassCount}" +
                $"&dashboardMode={DataManager.Instance.GetDashboardMode()}", 
                sequence.Parameters.ToJson<object>(), null, result =>
            {
                // This is here to avoid multiple PopupEventQueue onboarding requests upon re-login
                if (initialLoginCount != DataManager.Instance.LoginCount)
                {
                    // The login that made this reply stale has reset RunningOnboardingCalls, so
                    // it returns before the decrement.
                    return;
                }

                sequence.OnStart?.Invoke();

                RunningOnboardingCalls -= 1;
                bool hasActive = false;
                // False on a failed result or an empty Sequences array; OnClose then receives
                // false.
                bool hasSequence = result.Result == "Success" && result.Data.Sequences.Length > 0;
                if (hasSequence)
                {
                    for (int i = 0; i < result.Data.Sequences.Length; i++)
                    {
                        string type = result.Data.Sequences[i].Type.ToLower();

                        // Only the first popup in a reply is shown; later popup entries match no
                        // branch and are skipped, while each highlight entry is shown from its
                        // first step.
                        if (!hasActive && type == "popup")
                        {
                            hasActive = true;
                            DataManager.Instance.RunCoroutine(OnboardingManager.Instance.ShowSequence(result.Data.Sequences[i], sequence.IsBypassCount, 
                                sequence.OnShowPopup, sequence.OnClose, sequence.PrimaryButton, sequence.SecondaryButton, 
                                sequence.OnOptionSelect, sequence.OnActionList));
                            // If the queue holds A and B, this popup clears both, so neither is
                            // sent.
                            PopupEventQueue.Clear();
                        }
                        else if (type == "highlight" && result.Data.Sequences[i].Steps.Length > 0)
                        {
                            DataManager.Instance.RunCoroutine(OnboardingManager.Instance.ShowHighlight(result.Data.Sequences[i].Instance, result.Data.Sequences[i].Steps[0], 
                                false, sequence.IsBypassCount, sequence.OnShowPopup));
                        }
                        else if (type == "highlight_popup" && result.Data.Sequences[i].Steps.Length > 0)
                        {
                            DataManager.Instance.RunCoroutine(OnboardingManager.Instance.ShowHighlightPopup(result.Data.Sequences[i],
                                sequence.IsBypassCount, sequence.OnShowPopup, sequence.OnClose,
                                sequence.PrimaryButton, sequence.SecondaryButton, sequence.OnOptionSelect, sequence.OnActionList));
                        }
                    }
                }

                if (!hasActive)
                {
                    // If the queue holds A and B, this sends A and leaves B until A's own reply
                    // also shows no popup.
                    TriggerPopupEventQueue();
                    sequence.OnClose?.Invoke(hasSequence);
                }
            }, error => RunningOnboardingCalls -= 1, false, false));
        }
        public static void TriggerPopupEventQueue()
        {
            if (PopupEventQueue.Count > 0)
            {
                TriggerEvent(PopupEventQueue.Dequeue());
            }
        }

        public static void AddToPopupEventQueue(EventSequence sequence)
        {
            PopupEventQueue.Enqueue(sequence);
        }
    }
}
