using System;
using System.Reflection;

/// <summary>
/// A finished session as sent to enduser/SetUserVelvoLioResults: the session summary, the time
/// split and the dual-task results as JSON strings.
/// </summary>
[Serializable]
public class CapturedData
{
    public string NTeTemplate;
    public SessionTrialData Session;
    public float fInitialSpeed;

    public float fTotalTime;
    public float fIndexTime;
    public float fFeedbackTime;
    public string Pauses;

    public string StroopResults;
    public string MathOpResults;
    public string ReactResults;
    public string ImpulseResults;
    public string MemoryResults;
    public string DistractionResults;
}

/// <summary>
/// The summary of a session: the last trial's values plus the session-wide results.
/// </summary>
[Serializable]
public class SessionTrialData : TrialData
{
    public bool IsAssessment;
    public bool IsGuidedProgram;
    public bool bOpenTraining;
    public string sDualTask;
    public string TargetSetting;

    public float fInitialSpeed;
    public float fAverageResponseTime;
    public int iNumberOfTotalSelections;
    public float fNormAt1;
    public float fNormAt2;
    public float fNormAt3;
    public float fNormAt4;

    public string sComment;

    public SessionTrialData()
    {
    }

    /// <summary>
    /// Starts from a copy of every TrialData field of trialData.
    /// </summary>
    public SessionTrialData(TrialData trialData)
    {
        foreach (FieldInfo field in typeof(TrialData).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            field.SetValue(this, field.GetValue(trialData));
        }
    }
}

[Serializable]
public class SessionCommentData
{
    public string sComment;
}

/// <summary>
/// A session group of a program phase, as listed in the user's programs. Nothing reads its content.
/// </summary>
[Serializable]
public class SessionGroup
{
}

[Serializable]
public class ExerciseTipInfo
{
    public ExerciseTip Data;
    public string Result;
    public string Message;
}

/// <summary>
/// A training tip; its text is shown on the results page.
/// </summary>
[Serializable]
public class ExerciseTip
{
    public MultiLanguageText Description;
}
