namespace SyleRio.Onboarding
{
    /// <summary>
    /// The event that asks the server for onboarding sequences. Its name goes into the request URL
    /// as written here.
    /// </summary>
    public enum SequenceTrigger
    {
        LoadPage,
        HowTo,
        NewFeature,
        LoadEnduser,
        LoadAdmin,
        UnlockFeature,
        StartSession,
        CompleteSession,
        CompleteInitialBaseline,
        EnableStatsPage
    }

    /// <summary>
    /// A sequence forced from the debug buttons. None comes first, so DataManager forces nothing
    /// until a debug button sets a sequence.
    /// </summary>
    public enum DebugSequence
    {
        None,
        HowToAssessment
    }
}
