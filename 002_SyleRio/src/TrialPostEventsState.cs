/// <summary>
/// State that acts only on ToTrialPresentationState, by setting CurrentState to the presentation
/// state; its UpdateState and every other transition do nothing.
/// </summary>
public class TrialPostEventsState : IProtocolTrialStates
{
    private readonly ExecuteProtocol _protocol;

    public TrialPostEventsState(ExecuteProtocol protocol)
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
        _protocol.CurrentState = _protocol.PresentationState;
    }

    public void UpdateState()
    {
    }
}
