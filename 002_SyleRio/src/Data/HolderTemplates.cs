using System;

/// <summary>
/// The user's analytics, held by DataManager. Nothing reads its content.
/// </summary>
[Serializable]
public class AllUserAnalyticsData
{
}

/// <summary>
/// The answer of Account/GetDynamicSequences, held by DataManager. Nothing reads its content.
/// </summary>
[Serializable]
public class DynamicSequenceInfo
{
    public string Result;
    public string Message;
}
