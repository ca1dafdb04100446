namespace ProgramManager
{
    /// <summary>
    /// What a pill carries: a session (an NTe) or a questionnaire (an EAD).
    /// </summary>
    public enum PillDataType
    {
        Exercise,
        Questionnaire
    }

    /// <summary>
    /// Default pills come from the presets; custom pills were made by the organisation.
    /// </summary>
    public enum PillType
    {
        Default,
        Custom
    }

    /// <summary>
    /// Whether a questionnaire slot holds the questionnaire shown before or after a session group.
    /// </summary>
    public enum QuestionnaireSlotType
    {
        Pre,
        Post
    }

    /// <summary>
    /// Which questionnaire slots a program preview shows: none, one of pre and post, or both.
    /// </summary>
    public enum PreviewQuestionnaireType
    {
        None,
        Single,
        Both
    }
}
