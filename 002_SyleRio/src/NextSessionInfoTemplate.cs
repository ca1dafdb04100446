/*
 * Models the next-session response: the Result/Message envelope wraps CurrentSessionInfo, which
 * pairs CurrentProgramInfo with a wait time and an array of session groups. Each group lists NTe
 * exercise settings, and NTe and DualTask entries can carry OpenTrainingCustomInput field
 * definitions. CurrentProgramInfo and CurrentSessionGroup inherit three EAD id strings from
 * EADInfo. Every type here is a plain serializable holder of public fields.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class NextSessionInfo
{
    public CurrentSessionInfo Data;
    public string Result;
    public string Message;
}

[Serializable]
public class CurrentSessionInfo
{
    //AddOn properties from OpenTraining if the session require a specific EAD instance id
    public CurrentProgramInfo CurrentProgramInfo;
    public int TimeUntilNextSession;
    /// <summary>
    /// A newly constructed object starts with an empty array, not null, so reading Length on it
    /// does not throw.
    /// </summary>
    public CurrentSessionGroup[] CurrentSessionGroup = new CurrentSessionGroup[0];
}

/// <summary>
/// Base class whose three id fields are inherited by CurrentProgramInfo and CurrentSessionGroup, so
/// the serialized form of each includes sEADId, sEADIdPre and sEADIdPost.
/// </summary>
[Serializable]
public class EADInfo
{
    public string sEADId;
    public string sEADIdPre;
    public string sEADIdPost;
}

[Serializable]
public class CurrentProgramInfo:EADInfo
{
    public string sCurrentNTP;
    public string sCurrentNTPPh;
    public string sCurrentNTSG;
    public int iCurrentNTP;
    public int iCurrentNTPPh;
    public int iCurrentSession;
    public int iCurrentNTPPhNumSessions;
    public string sNTPPhTitle;
    public string sNTPPhDesc;
    public int iNTarg;
    public float fNThreshold;
    public int iNsecs;
    public float fCurrentBaseline;
    public bool IsAssessment;
    public bool IsGuidedProgram;
    /// <summary>
    /// GuidedProgramStage and GuidedProgramPhaseType are free strings, not enums, so any value
    /// passes through.
    /// </summary>
    public string GuidedProgramStage;
    public string GuidedProgramPhaseType;
    /// <summary>
    /// This TargetSetting is a string, while NTe.TargetSetting with the same name is a ThemeSetting
    /// object.
    /// </summary>
    public string TargetSetting;
}

[Serializable]
public class CurrentSessionGroup:EADInfo
{
    public string sNTPPh;
    /// <summary>
    /// Each group holds its exercises as an array of NTe, which does not derive from EADInfo.
    /// </summary>
    public NTe[] aNTe;
}

[Serializable]
public class NTe
{
    public string Instance;
    public string NTeTemplate;
    public string sTitle;
    public string sSDesc;
    public string sLDesc;
    public int iObjects;
    public int iTargets;
    public int iTrials;
    public string sObjectColor;
    public string sTargetIdColor;
    public string sDualTask;
    public bool bHighlight;
    public bool bDynamic;
    public bool bOpticFlow;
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
    public int iCorePlusTrial;
    public float fCorePlusDuration;
    public float fTrialDuration;
    public float fIndexDuration;
    public float fSpeedOverride;
    public float fSelectDuration;
    public float fAnswerDuration;
    public string sDisplayScore;
    public string sIcon;
    public float fInitial_Speed;
    /// <summary>
    /// NTe declares its own sEADId because it does not inherit EADInfo; it is separate from the
    /// group's ids.
    /// </summary>
    public string sEADId;
    public bool bCanAdjustSpeed;
    public string sTrialMode;
    public string sPlayMode;
    public string BlueTargets;
    public string vurl;
    public string BackgroundURL;
    /// <summary>
    /// An object here, unlike the string TargetSetting on CurrentProgramInfo.
    /// </summary>
    public ThemeSetting TargetSetting;
    public string ExcludeDualTask;

    public List<OpenTrainingCustomInput> OpenTrainingJSON; //JSON that holds the Open Training Custom Input fields
}

/// <summary>
/// Shares the Instance, title, description and OpenTrainingJSON field names with NTe, but is a
/// separate type with no inheritance link.
/// </summary>
[Serializable]
public class DualTask 
{
    public string Instance;
    public string sTitle;
    public string sSDesc;
    public string sLDesc;
    public List<OpenTrainingCustomInput> OpenTrainingJSON; //JSON that holds the Open Training Custom Input fields
}

/// <summary>
/// Default is always a string whatever Type is, and Min, Max and Options sit on every entry even
/// where Type does not use them.
/// </summary>
[Serializable]
public class OpenTrainingCustomInput
{
    public string Name;
    public string Type; // bool, number, dropdown
    public bool IsHidden;
    public bool IsOverwrite;
    public string Default;
    public float Min;
    public float Max;
    public string[] Options;
}

/// <summary>
/// Pairs an Instance id with two display switches for target skin and background.
/// </summary>
[Serializable]
public class ThemeSetting
{
    public string Instance;
    public bool IsShowTargetSkin;
    public bool IsShowBackground;
}
