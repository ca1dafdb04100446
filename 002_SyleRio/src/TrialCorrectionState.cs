/*
 * Holds the correction screen for a fixed time, then hides the numbers and starts the next
 * presentation. The wait is AnswerDuration when that is positive and 2.5 s otherwise; UpdateState
 * counts it and Reset clears it. ResetCubeRotation is a coroutine that eases the container back to
 * the identity rotation over the same threshold.
 */
using UnityEngine;

/// <summary>
/// Shows correction screen for 2.5 seconds after selecting an answer. Rotation of the cube returns back to initial position where user can see all objects at once.
/// </summary>
public class TrialCorrectionState : IProtocolTrialStates
{
    private float timer = 0f;
    private float threshold = 2.5f; //2.5	
    private bool isWarmUp;
    private readonly ExecuteProtocol _protocol;

    public TrialCorrectionState(ExecuteProtocol protocol)
    {
        _protocol = protocol;
        if (_protocol.AnswerDuration > 0)
        {
            threshold = _protocol.AnswerDuration;
        }
       
        isWarmUp = Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.WarmUp;
    }

    public void ToPostEvents()
    {
        VELVOLIOEventManager.TriggerEvent("OnCorrectionExit");
        _protocol.CurrentState = _protocol.PostEventsState;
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
    }

    public void ToTrialPresentationState()
    {
        VELVOLIOEventManager.TriggerEvent("OnCorrectionExit");
        _protocol.CurrentState = _protocol.PresentationState;
        _protocol.ShowNumbers(false);
    }

    /// <summary>
    /// When threshold is reached the timer goes back to 0 before switching, so the next correction
    /// phase waits the full time again.
    /// </summary>
    public void UpdateState()
    {
        timer += Time.deltaTime;

        if (timer >= threshold)
        {
            timer = 0;
            ToTrialPresentationState();
        }
    }

    /// <summary>
    /// Each frame lerps from the current rotation rather than a fixed start, with t =
    /// elapsed/threshold. This converges faster than linear, and the rotation is snapped to
    /// identity after the loop.
    /// </summary>
    public System.Collections.IEnumerator ResetCubeRotation()
    {
        float elapsedTime = 0f;

        while (elapsedTime < threshold)
        {
            _protocol.ContainerTransform.localRotation = Quaternion.Lerp(_protocol.ContainerTransform.localRotation, Quaternion.Euler(0, 0, 0),
                elapsedTime / threshold);
            elapsedTime += Time.deltaTime;

            yield return null;
        }

        _protocol.ContainerTransform.localRotation = Quaternion.Euler(0, 0, 0);
    }

    public void Reset()
    {
        timer = 0f;
    }
}
