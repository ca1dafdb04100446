using System;

[Serializable]
public class AllEadResultData
{
    public EADResultCollection Data;
    public string Result;
    public string Message;
}

/// <summary>
/// Every question the user has answered, and per session the answers given.
/// </summary>
[Serializable]
public class EADResultCollection
{
    public EADResultQuestion[] Questions;
    public EADResultSession[] Sessions;
}

/// <summary>
/// A question as the stats pages show it. Type is the widget ("select", "list", "rangeselect",
/// "rangeint", "rangedate", "selectmulti", "boolean", ...); Min and Max bound the range types.
/// </summary>
[Serializable]
public class EADResultQuestion
{
    public string Instance;
    public string Type;
    public float Min;
    public float Max;
    public AnswerItem[] Items;

    public MultiLanguageText Title;
    public MultiLanguageText TitleShort;
    public MultiLanguageText TitleSecondary;
    public MultiLanguageText EadTitle;
    public MultiLanguageText Unit;
    public MultiLanguageText UnitShort;

    /// <summary>
    /// When set, Average holds the mean answer over the user's sessions.
    /// </summary>
    public bool IsCalculateAverage;
    public float Average;
}

/// <summary>
/// The answers of one session. Instance is the session id.
/// </summary>
[Serializable]
public class EADResultSession
{
    public string Instance;
    public EADResultQuestionItem[] Questions;
}

[Serializable]
public class EADResultQuestionItem
{
    public string Instance;
    public string Answer;
}

[Serializable]
public class EADListResponse
{
    public EADListResponseData[] Data;
    public string Result;
    public string Message;
}

/// <summary>
/// One questionnaire of the organisation, as listed for the data export.
/// </summary>
[Serializable]
public class EADListResponseData
{
    public string Instance;
    public MultiLanguageText Title;
}
