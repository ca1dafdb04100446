/// <summary>
/// A state of a trial (pre-events, presentation, movement, answer, identification, correction,
/// post-events). Each To... moves the protocol to that state where the current state allows it;
/// UpdateState runs the current state every frame.
/// </summary>
public interface IProtocolTrialStates
{
    void ToPostEvents();
    void ToPreEvents();
    void ToTrialAnswerState();
    void ToTrialCorrectionState();
    void ToTrialIdentificationState();
    void ToTrialMovementState();
    void ToTrialPresentationState();
    void UpdateState();
}
