/*
 * Holds back the exercise content until the user has seen a how-to onboarding sequence. This
 * happens only when the selected session is of a type they own no session of. On enable, Training
 * and OpenTraining scenes check the selected session against the owned sessions. On a miss, a
 * HowTo event is triggered with the type name, and the content is activated only when that event
 * closes. In all other cases the content is activated at once.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using SyleRio.Onboarding;

public class OnboardingSessionChecker : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject _exerciseContent;

    void OnEnable()
    {
        // The content must start inactive, because StartExercise activating it is what gates the
        // exercise behind the onboarding.
        if (_exerciseContent.activeInHierarchy)
            Debug.LogError($"_exerciseContent's GameObject (self) needs to be inactive on start");
        
        if (DataManager.Instance.TrainingSceneType == TrainingSceneType.Training ||
            DataManager.Instance.TrainingSceneType == TrainingSceneType.OpenTraining)
        {
            if (!HasDoneSessionType(DataManager.Instance.CurrentSelectedData, out var sessionType))
            {
                var onboarding = new EventSequence(SequenceTrigger.HowTo);
                onboarding.Parameters = new Dictionary<string, object>
                {
                    {"name", sessionType}
                };
                // Starting the exercise is deferred to the sequence's close callback. The return
                // below stops it from also starting immediately.
                onboarding.OnClose = _ => StartExercise();
                onboarding.IsBypassCount = true;
                EventSequenceManager.TriggerEvent(onboarding);
                return;
            }
        }

        StartExercise();
    }

    private void StartExercise()
    {
        _exerciseContent.SetActive(true);
    }

    /// <summary>
    /// The branches are checked in a fixed order and only the first match counts. For example, a
    /// session that is both "distribute" and dynamic is checked only for owned distribute sessions.
    /// </summary>
    private bool HasDoneSessionType(CurrentExerciseData session, out string sessionType)
    {
        sessionType = "";
        var ownedSessions = DataManager.Instance.SessionsData.Sessions;
        // The session's values are lowercased and trimmed, so differences in case and surrounding
        // whitespace do not affect the match.
        if (session.BlueTargets.ToLower().Trim() == "distribute")
        {
            if (ownedSessions.FirstOrDefault(s => s.bDistribute) == null)
                sessionType = "distribute";
        }
        else if (session.bDynamic)
        {
            if (ownedSessions.FirstOrDefault(s => s.bDynamic) == null)
                sessionType = "dynamic";
        }
        else if (session.sTrialMode.ToLower().Trim().Contains("overload"))
        {
            if (ownedSessions.FirstOrDefault(s => s.sTrialMode.ToLower().Trim().Contains("overload")) == null)
                sessionType = "overload";
        }
        else if (session.BlueTargets.ToLower().Trim() == "selective")
        {
            if (ownedSessions.FirstOrDefault(s => s.bSelective) == null)
                sessionType = "selective";
        }
        else if (session.sTrialMode.ToLower().Trim().Contains("stamina"))
        {
            if (ownedSessions.FirstOrDefault(s => s.sTrialMode.ToLower().Trim().Contains("stamina")) == null)
                sessionType = "stamina";
        }
        else if (session.iCorePlusTrial > 0)
        {
            // A session with core-plus trials is reported under the name "sustain".
            if (ownedSessions.FirstOrDefault(s => s.iCorePlusTrials > 0) == null)
                sessionType = "sustain";
        }

        // The result is true when sessionType stays empty. That happens either because a matching
        // owned session exists or because the session fits none of the listed types.
        return string.IsNullOrWhiteSpace(sessionType);
    }
}
