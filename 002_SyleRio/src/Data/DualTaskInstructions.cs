using System;

/// <summary>
/// What the dual-task instructions popup shows: the task, how to answer (pills, match examples and
/// icons) and an optional image or video.
/// </summary>
[Serializable]
public class DualTaskInstructions
{
    public string Name;
    public string InstructionText;

    public bool ShowAnswerMethodTitle;
    public string AnswerMethodTitle;
    public string AnswerMethodText;
    /// <summary>
    /// The name of a TextAlignmentOptions value, such as "Center".
    /// </summary>
    public string AnswerMethodTextAlignment;
    public DualTaskInstructionsAnswerPills[] AnswerMethodPills;
    public DualTaskInstructionsAnswerMatch[] AnswerMethodMatch;
    public DualTaskInstructionsAnswerIcons[] AnswerMethodIcons;

    public string InstructionMediaUrl;
    /// <summary>
    /// "image" or "video"; anything else shows no media.
    /// </summary>
    public string InstructionMediaType;
}

[Serializable]
public class DualTaskInstructionsAnswerPills
{
    /// <summary>
    /// An HTML colour string.
    /// </summary>
    public string Color;
    public string PillText;
    public string Text;
}

/// <summary>
/// An example answer. Color "green" and Sprite "match" draw it as a match; anything else as a
/// mismatch.
/// </summary>
[Serializable]
public class DualTaskInstructionsAnswerMatch
{
    public string Color;
    public string Sprite;
    public string PillText;
    public string Description;
}

/// <summary>
/// Icon names the icon type that the popup maps to a sprite.
/// </summary>
[Serializable]
public class DualTaskInstructionsAnswerIcons
{
    public string Icon;
    public string Text;
}
