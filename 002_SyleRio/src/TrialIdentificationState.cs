/*
 * Identification step between answer and correction: each UpdateState calls
 * ToTrialCorrectionState, which raises OnIdentificationExit. The other transitions do nothing.
 */
using UnityEngine;

public class TrialIdentificationState : IProtocolTrialStates
{
    private readonly ExecuteProtocol _protocol;

    public TrialIdentificationState(ExecuteProtocol protocol)
    {
        _protocol = protocol;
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

    /// <summary>
    /// Only raises the exit event here; this method assigns no new CurrentState.
    /// </summary>
    public void ToTrialCorrectionState()
    {
        VELVOLIOEventManager.TriggerEvent("OnIdentificationExit");
    }

    public void ToTrialIdentificationState()
    {
    }

    public void ToTrialMovementState()
    {
    }

    public void ToTrialPresentationState()
    {
    }

    public void UpdateState()
    {
        ToTrialCorrectionState();
    }

    private void playIdentificationAudio()
    {
    }

}
