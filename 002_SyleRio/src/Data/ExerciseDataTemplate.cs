using System;

/// <summary>
/// Settings of the exercise about to run. Everything is a public field: DataManager and
/// OpenTraining write dual-task defaults into it by field name through reflection.
/// </summary>
[Serializable]
public class CurrentExerciseData
{
    public string sTitle;
    public string sSDesc;
    public string sLDesc;
    public string sIcon;
    public string sObjectColor;
    public string sTargetIdColor;

    public string NTeTemplate;
    public string sPlayMode;
    public string sTrialMode;
    public string sDisplayScore;
    public string BlueTargets;
    public string sEADId;

    public int iTrials;
    public int iCorePlusTrial;
    public int iObjects;
    public int iTargets;

    public bool bHighlight;
    public bool bCanAdjustSpeed;
    public bool bDynamic;
    public bool bOpticFlow;

    public float fCorePlusDuration;
    public float fIndexDuration;
    public float fSelectDuration;
    public float fAnswerDuration;
    public float fSpeedOverride;
    public float fTrialDuration;
    public float fInitial_Speed;
    public float fOpticFlowSpeed;
    public float fBeamSpeed;

    public int iStroopWordCount;
    public int iMathOpCount;
    public int iMathOpExposure;
    public int iReactExposure;
    public int iImpulseExposure;
    public string sImpulseRate;
    public int iMemoryCount;
    public int iMemoryExposure;
    public int iMemoryExposureCount;
    public int iDistractionExposure;
    public string sDistractionMode;
    public string sDistractionExclude;

    /// <summary>
    /// Instance of the theme whose target skin is shown, or "" for none. A string here, while
    /// NTe.TargetSetting is a ThemeSetting.
    /// </summary>
    public string TargetSetting;
    public string BackgroundURL;
    public string BackgroundBlurURL;
    public float BackgroundOpacity;

    public CurrentExerciseData()
    {
    }

    /// <summary>
    /// Takes the exercise held by an exercise button; the other fields keep their defaults.
    /// </summary>
    public CurrentExerciseData(ButtonEventHandler button)
    {
        sTitle = button.sTitle;
        sSDesc = button.sSDesc;
        sLDesc = button.sLDesc;
        iObjects = button.iObjects;
        iTargets = button.iTargets;
        iTrials = button.iTrials;
        sObjectColor = button.sObjectColor;
        sTargetIdColor = button.sTargetIdColor;
        bHighlight = button.bHighlight;
        bDynamic = button.bDynamic;
        iCorePlusTrial = button.iCorePlusTrial;
        fCorePlusDuration = button.fCorePlusDuration;
        fTrialDuration = button.fTrialDuration;
        fIndexDuration = button.fIndexDuration;
        fSelectDuration = button.fSelectDuration;
        fAnswerDuration = button.fAnswerDuration;
        sDisplayScore = button.sDisplayScore;
        sIcon = button.sIcon;
        fInitial_Speed = button.fInitial_Speed;
        sEADId = button.sEADId;
        bCanAdjustSpeed = button.bCanAdjustSpeed;
        sTrialMode = button.sTrialMode;
        sPlayMode = button.sPlayMode;
    }
}

/// <summary>
/// The shape of Exercise.json: the exercise loaded at start.
/// </summary>
[Serializable]
public class AllCurrentExerciseData
{
    public CurrentExerciseData Data;
}

/// <summary>
/// The exercise catalogue of the first app versions, read by DataManager.GetExerciseData.
/// </summary>
[Serializable]
public class AllExerciseData
{
    public ExerciseData[] exercises;
}

/// <summary>
/// One catalogue exercise. Despite their prefixes, iNTPlay_Mode, iRendering_Mode and
/// iNTTrial_Mode are strings and iNTTrial_Duration is a float.
/// </summary>
[Serializable]
public class ExerciseData
{
    public string sTitle;
    public string iNTPlay_Mode;
    public string sIconPath;
    public string sSDesc;
    public int iNTTargets;
    public int iNTObjects;
    public int iNOOFTrials;
    public float iNTTrial_Duration;
    public string iRendering_Mode;
    public float rInitial_Speed;
    public bool bHighlight;
    public bool bCanAdjustSpeed;
    public string sDisplayScore;
    public string iNTTrial_Mode;
}

/// <summary>
/// The shape of DashboardStyling.json: the dashboard background gradient. The colours are HTML
/// colour strings.
/// </summary>
[Serializable]
public class DashboardStylingData
{
    public string GradientColor1;
    public string GradientColor2;
    public float GradientAngle;
}
