/*
 * Movement phase of a trial. The constructor finds the scene's ExerciseManager and hides its
 * tracker and speed controls. UpdateState counts time only for Training, OpenTraining, WarmUp and
 * Demo scenes, and ends the phase after Duration. On the CorePlus trial it ends after
 * CorePlusDuration instead, allowing speed keys, hints and a progress bar. Ending calls
 * ToTrialAnswerState, which shows the controls for the scene type and raises the movement-exit and
 * answer-enter events.
 */
using UnityEngine;

/// <summary>
/// Randomization, steps in sequencies in separate step (not instant like switch Index).First shows numbers, then adjusting them with user input for some duration
/// </summary>
public class TrialMovementState : IProtocolTrialStates
{
    private ExerciseManager exerciseManager;
    private readonly ExecuteProtocol _protocol;
    private float timer;
    private float dynamicTimer;
    private bool isRunUpdateState;

    public TrialMovementState(ExecuteProtocol protocol)
    {
        exerciseManager = Object.FindObjectOfType<ExerciseManager>();
        exerciseManager.HideTrialTrackerparent();
        exerciseManager.HideSpeedAndButtons();

        _protocol = protocol;
        timer = 0;
        dynamicTimer = 0f;

        // For any other scene type UpdateState does nothing, so the timers never advance here.
        isRunUpdateState = Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.Training || Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.OpenTraining || Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.WarmUp || Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.Demo;
    }

    public void ToPostEvents()
    {
    }

    public void ToPreEvents()
    {
        _protocol.CurrentState = _protocol.PreEventsState;
    }

    public void ToTrialAnswerState()
    {
        // Training scenes show the tracker and speed controls. Speed buttons are shown only
        // outside assessment and when overload is on.
        if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.Training || Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.OpenTraining)
        {
            exerciseManager.ShowTrialTrackerparent();
            exerciseManager.ShowSpeedAndButtons(!_protocol.IsAssessment && _protocol.IsOverload, _protocol.IsShowDuration);
        }
        else if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.WarmUp)
        { 
            _protocol.WarmUp.SetSettingsActive(true);
            exerciseManager.ShowSpeedAndButtons(false, false);
        }

        VELVOLIOEventManager.TriggerEvent("OnMovementExit");
        VELVOLIOEventManager.TriggerEvent("OnAnswerEnter");
    }

    public void ToTrialCorrectionState()
    {
    }

    public void ToTrialIdentificationState()
    {
        VELVOLIOEventManager.TriggerEvent("OnAnswerExit");
        _protocol.CurrentState = _protocol.IdentificationState;
    }

    public void ToTrialMovementState()
    {
    }

    public void ToTrialPresentationState()
    {
        _protocol.CurrentState = _protocol.PresentationState;
    }

    public void UpdateState()
    {
        if (isRunUpdateState)
        {
            timer += Time.deltaTime;
            dynamicTimer += Time.deltaTime;
            // The CorePlus branch applies only when CorePlusTrial is positive and equals the
            // current trial count. That count is raised by the presentation state before movement
            // starts.
            if (_protocol.CorePlusTrial > 0 && _protocol.CorePlusTrial == _protocol.CurrentTrialCount)
            {
                _protocol.AdjustSpeed(KeyCode.UpArrow, KeyCode.DownArrow);
                _protocol.GiveHint(KeyCode.Space, false);
                exerciseManager.UpdateProgressBar(timer, _protocol.CorePlusDuration);
                if (timer >= _protocol.CorePlusDuration)
                {
                    timer = 0;
                    ToTrialAnswerState();
                }
            }
            else
            {
                // The phase-ending check comes first, so no speed step occurs on the frame the
                // phase ends.
                if (timer >= _protocol.Duration)
                {
                    timer = 0;
                    ToTrialAnswerState();
                }
                else if (_protocol.IsDynamic && dynamicTimer >= _protocol.DynamicInterval)
                {
                    // dynamicTimer is not cleared when a phase ends, only here and in Reset, so
                    // the interval can run across trials.
                    dynamicTimer = 0;
                    _protocol.TryGoToNextDynamicSpeed();
                }
            }
        }
    }

    public void Reset()
    {
        timer = 0f;
        dynamicTimer = 0.0f;
    }
}
