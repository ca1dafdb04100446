/*
 * Presentation phase. The constructor sets the display time to IndexDuration when that is positive
 * and 2.5 s otherwise, or to 0 when there are no targets. On its first UpdateState, guarded by
 * MovementStateHasStarted, it raises OnPresentationEnter and configures the controls for the scene
 * type. Autoplay and anaglyph settings scenes zero the duration. When time runs out it turns off
 * the halos, restores colors in selective mode, increments the trial count, and enters movement.
 */
using UnityEngine;

/// <summary>
/// Shows object with numbers for 2.5 seconds then disappears.
/// </summary>
public class TrialPresentationState : IProtocolTrialStates
{
    private readonly ExecuteProtocol _protocol;
    private ExerciseManager exerciseManager;
    private float timer;

    public float Duration
    {
        get { return duration; }
        set { duration = value; }
    }
    
    private float duration = 2.5f; //2.5
    
    public TrialPresentationState(ExecuteProtocol protocol)
    {
        _protocol = protocol;
        exerciseManager = Object.FindObjectOfType<ExerciseManager>();

        if (_protocol.NumberOfTargets == 0)
        {
            duration = 0;
            return;
        }
        
        if (_protocol.IndexDuration > 0)
        {
            duration = _protocol.IndexDuration;
        }
    }

    public void ToPostEvents()
    {
    }

    public void ToPreEvents()
    {
    }

    public void ToTrialAnswerState()
    {
    }

    public void ToTrialCorrectionState()
    {
    }

    public void ToTrialIdentificationState()
    {
    }

    public void ToTrialMovementState()
    {
        VELVOLIOEventManager.TriggerEvent("OnMovementEnter");
        exerciseManager.HideTrialTrackerparent();
        exerciseManager.HideSpeedAndButtons();
        
        _protocol.CurrentState = _protocol.MovementState;
        // Cleared so the next presentation phase runs its one-time setup again.
        _protocol.MovementStateHasStarted = false;
    }

    public void ToTrialPresentationState()
    {
    }

    public void UpdateState()
    {
        // MovementStateHasStarted is used here as a once-per-phase guard. It is set on the first
        // update and cleared when leaving for movement or on Reset.
        if (!_protocol.MovementStateHasStarted)
        {
            _protocol.MovementStateHasStarted = true;
            VELVOLIOEventManager.TriggerEvent("OnPresentationEnter");

            if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.AnaglyphSettings || _protocol.IsAutoplay)
            {
                exerciseManager.ShowSpeedAndButtons(false,false);
                // A duration of 0 makes the phase end on this same update.
                duration = 0;
            }
            else if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.Training || Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.OpenTraining)
            {
                exerciseManager.ShowSpeedAndButtons(!_protocol.IsAssessment && _protocol.IsOverload, _protocol.IsShowDuration);
            }
            else if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.WarmUp)
            {
                _protocol.WarmUp.SetSettingsActive(false);
                exerciseManager.ShowSpeedAndButtons(false, false);
            }
        }

        timer += Time.deltaTime;

        if (timer >= duration)
        {
            timer = 0f;

            //Reset duration for any training
            if (_protocol.NumberOfTargets == 0)
            {
                // Restores the duration because autoplay or anaglyph settings may have zeroed it
                // for this phase. Zero targets keep 0, and otherwise IndexDuration or 2.5 s
                // applies.
                duration = 0;
            }
            else
            {
                duration = _protocol.IndexDuration > 0f ? _protocol.IndexDuration : 2.5f;
            }
            
            _protocol.ToggleTargetHalo(false);
            
            if (_protocol.BlueTargets == "selective")
            {
                _protocol.ResetTargetsColor();
            }

            // Incremented before movement starts, so the movement state's CorePlus check compares
            // against the new trial number.
            _protocol.CurrentTrialCount++;

            ToTrialMovementState();
        }
    }

    public void Reset()
    {
        timer = 0f;
        _protocol.MovementStateHasStarted = false;
    }
}
