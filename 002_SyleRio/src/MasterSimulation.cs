/*
 * Declares the data shapes for licensing, payment, program building, session results, statistics
 * and target appearance. All of them are marked serializable so Unity serialization can map their
 * public fields by name. Most response types share one envelope that pairs the payload in Data
 * with Result and Message strings. Nested types form trees, such as GetOrgProgramsResponse down to
 * session groups, and some entries list others by string (UsedInNTp, NTPPh, LatestNTe) rather than
 * holding the objects. The only behavior is SessionData.DateRunLocal, which parses the run date
 * once and caches it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Envelope for the summary license payload; the detailed counts travel separately in
/// LicenseDetailedInfoData with the same Result and Message pair.
/// </summary>
[System.Serializable]
public class LicenseInfoData
{
    public OrgLicense Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class LicenseDetailedInfoData
{
    public OrgLicenseDetailed Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgLicense
{
    /// <summary>
    /// ExpirationDate stays as text; nothing in this type parses it.
    /// </summary>
    public string ExpirationDate;

    /// <summary>
    /// Each license kind has its own LicenseInfo with availability, counts and payment type, so
    /// each kind must be checked on its own.
    /// </summary>
    public LicenseInfo Full;
    public LicenseInfo Baseline;
    public LicenseInfo External;

    public LicenseInfo Admin;
    public LicenseInfo Enduser;
}
[System.Serializable]
public class LicenseInfo
{
    public bool Availability;
    /// <summary>
    /// Quantity and Total are set independently; no code here relates one to the other.
    /// </summary>
    public int Quantity;
    public int Total;

    public string PaymentType;
}

[System.Serializable]
public class OrgLicenseDetailed
{
    public string CurrentPeriodDate;
    public int PendingInvitations;

    public int RemainingBaselineLicenses;
    public int TotalBaselineLicenses;
    public int LicensesSetToRenew;

    public string PreviousPeriodDate;
    /// <summary>
    /// An int cannot be null, so this separate flag is what tells a missing previous period apart
    /// from a previous period with zero renewed licenses.
    /// </summary>
    public bool PAYGNoPreviousPeriod;
    public int PAYGPreviousPeriodRenewedLicenses;
    public int PAYGCurrentPeriodRenewedLicenses;

    public string PlanFrequency;

    public int ExternalLicensesUserPaid;
}

[System.Serializable]
public class PaymentInfoData
{
    public PaymentInfo Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class PaymentInfo
{
    public string FusebillId;
    /// <summary>
    /// Only a masked card number and the expiry are held, with month and year as separate ints.
    /// </summary>
    public string MaskedCardNumber;
    public int ExpirationMonth;
    public int ExpirationYear;
    public string Currency;
}

[System.Serializable]
public class PostSessionData
{
    public PostSession Data;

	public string Result;
	public string Message;
}
[System.Serializable]
public class PostSession
{
    /// <summary>
    /// Achievements is an array, so readers should allow for null as well as an empty array.
    /// </summary>
    public Achievement[] Achievements;
    
    public float fFinalBaseline;

	public ExerciseTip Tip;
}

[System.Serializable]
public class GetOrgEADsResponse
{
    public GetOrgEADsResponseData Data;

    public string Result;
    public string Message;
}
[System.Serializable]
public class GetOrgEADsResponseData
{
    public List<EAD> EADs;
}

[System.Serializable]
public class GetOrgProgramsResponse
{
    public GetOrgProgramsResponseData Data;

    public string Result;
    public string Message;
}
[System.Serializable]
public class GetOrgProgramsResponseData
{
    /// <summary>
    /// EAD, NTe and NTPPh each arrive as a plain array plus a Preset array of the same element
    /// type; NTp and Purposes have no preset counterpart.
    /// </summary>
    public string NewNTpInstance;
    public GetOrgProgramsResponseEAD[] EAD;
    public GetOrgProgramsResponseEAD[] EADPreset;
    public GetOrgProgramsResponseNTe[] NTe;
    public GetOrgProgramsResponseNTe[] NTePreset;
    public GetOrgProgramsResponseNTPPh[] NTPPh;
    public GetOrgProgramsResponseNTPPh[] NTPPhPreset;
    public GetOrgProgramsResponseNTP[] NTp;
    public GetOrgProgramsResponsePurposes[] Purposes;
    
    /// <summary>
    /// Admins starts as an empty list when constructed, so it is non-null on a fresh object, while
    /// the arrays above default to null.
    /// </summary>
    public List<ProgramAdminInfo> Admins = new List<ProgramAdminInfo>();
}

[System.Serializable]
public class GetOrgProgramsResponseEAD
{
    /// <summary>
    /// UsedInNTp lists NTp entries by string and starts empty, so an entry with no users has a
    /// count of zero rather than null.
    /// </summary>
    public List<string> UsedInNTp = new List<string>();

    public string Instance;
    public string CreatedOn;
    public bool IsDefault;
    public bool bDeleted;
    /// <summary>
    /// Title is MultiLanguageText here but a plain string in OrgProgramsEAD, so the two shapes are
    /// not interchangeable.
    /// </summary>
    public MultiLanguageText Title;

    public List<EADItem> Items;
}

[System.Serializable]
public class GetOrgProgramsResponsePurposes
{
    public string Instance;
    public string Title;
    public string Desc;
}

/// <summary>
/// Inherits every NTe field and adds creation, default, visibility and usage data, so these objects
/// can be used wherever an NTe is expected.
/// </summary>
[System.Serializable]
public class GetOrgProgramsResponseNTe : NTe
{
    public string CreatedOn;
    public bool IsDefault;
    public string bDeleted;

    public bool IsHiddenInBuilder;

    public List<string> UsedInNTp = new List<string>();
}

[System.Serializable]
public class GetOrgProgramsResponseNTPPh
{
    public string Instance;
    public string sTitle;
    public string sLDesc;

    /// <summary>
    /// Each group carries Seq, and this type does not tie Seq to array position, so code that needs
    /// group order should read Seq.
    /// </summary>
    public GetOrgProgramsResponseNTPPhGroups[] SessionGroups;
}

[System.Serializable]
public class GetOrgProgramsResponseNTPPhGroups
{
    public int Seq;
    public int NumSessions;
    public string sEADIdPre;
    public string sEADIdPost;
    public string Option1;
    public string Option2;
    public string Option3;
}

[System.Serializable]
public class GetOrgProgramsResponseNTP
{
    public string Instance;
    public string sTitle;
    public string sLDesc;
    public string CreatedOn;
    public string Purpose;

    /// <summary>
    /// NTPPh lists NTPPh entries by string in array order, not as objects.
    /// </summary>
    public string[] NTPPh;
	public bool IsDefault;
    public bool bDeleted;

    public string AdminName;
    public string Category;
    public string ExcludedAdmins;

    public bool IsUsed;
    /// <summary>
    /// UsedByUsers starts as an empty list, so a program nobody uses reports zero users instead of
    /// null.
    /// </summary>
    public List<UsedByUserInfo> UsedByUsers = new List<UsedByUserInfo>();
}

[System.Serializable]
public class UsedByUserInfo
{
    public string FullName;
    public string Role;
}

[System.Serializable]
public class ProgramAdminInfo
{
    public string Instance;
    public string FullName;
}

[System.Serializable]
public class OrgProgramsEAD
{
    public string Title;
    public List<EADItem> EADItems;
}

[System.Serializable]
public class OrgProgramsEADResponse
{
    public GetOrgProgramsResponseEAD[] Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgProgramsNTe
{
    /// <summary>
    /// TargetSetting here is a ThemeSetting, which differs from both the TargetSetting class below
    /// and the string TargetSetting in SessionData.
    /// </summary>
    public string NTeTemplate;
    public bool IsGuided;
    public string sDualTask;
    public ThemeSetting TargetSetting;

    public string name;
    public string description;

    public int iTargets;
    /// <summary>
    /// fTrialDuration is an int while the index, answer and speed values are doubles, so a
    /// fractional trial duration cannot be held in this object.
    /// </summary>
    public int fTrialDuration;
    public double fIndexDuration;
    public double fAnswerDuration;
    public double fSpeedOverride;
}

[System.Serializable]
public class OrgProgramsNTeResponse
{
    public GetOrgProgramsResponseNTe[] Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgProgramsNTeLatestResponse
{
    public OrgProgramsNTeLatestResponseData Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgProgramsNTeLatestResponseData
{
    /// <summary>
    /// LatestNTe is only a string, so reaching its details means looking it up, for example in
    /// AllNTes.
    /// </summary>
    public string LatestNTe;
    public GetOrgProgramsResponseNTe[] AllNTes;
}

[System.Serializable]
public class OrgProgramsNTp
{
    /// <summary>
    /// Field names here are lower case, unlike the response's sTitle, sLDesc and Purpose. NTPPh is
    /// one string rather than the string array in GetOrgProgramsResponseNTP, so a list of entries
    /// has to be packed into that string before filling this object.
    /// </summary>
    public string name;
    public string description;
    public string purpose;
    public string category;
    public string excludedAdmins;

    public string NTPPh;
}
[System.Serializable]
public class OrgProgramsNTpResponse
{
    public GetOrgProgramsResponseNTP[] Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgProgramsNTPPh
{
    public string name;
    public string description;

    /// <summary>
    /// SessionGroups is one string, unlike the array in GetOrgProgramsResponseNTPPh.
    /// OrgProgramsNTPPhGroups holds the per-group sessions and options but has no Seq or
    /// sEADIdPre/sEADIdPost fields.
    /// </summary>
    public string SessionGroups;
}

[System.Serializable]
public class OrgProgramsNTPPhGroups
{
    public int NumSessions;
    public string Option1;
    public string Option2;
    public string Option3;
}
[System.Serializable]
public class OrgProgramsNTPPhResponse
{
    public GetOrgProgramsResponseNTPPh[] Data;

    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgProgramsRestoreResponse
{
    public OrgProgramsRestoreResponseData Data;
	
    public string Result;
    public string Message;
}

[System.Serializable]
public class OrgProgramsRestoreResponseData
{
    /// <summary>
    /// The restore response reports NTe and EAD entries only as string arrays, not as the full
    /// objects the other program responses return.
    /// </summary>
    public string[] NTe;
    public string[] EAD;
}

[System.Serializable]
public class SessionData
{
    public int SessionNumber;

    public string SessionID;
    public float fNormAt1;
    public float fNormAt2;
    public float fNormAt3;
    public float fNormAt4;
    /// <summary>
    /// dDateRun is kept as text beside its UTC offset and time zone name; DateRunLocal reads only
    /// dDateRun.
    /// </summary>
    public string dDateRun;
    public string sDateRunUTCOffset;
    public string sDateRunTimezone;

    public string sNTP;
    public string sNTPPh;
    public string sNTe;
    public string sNTPTitle;
    public string sNTPPhTitle;
    public string sNTeTitle;
    public string NTeTemplate;
    public string sRenderingMode;
    /// <summary>
    /// TargetSetting is a string here, not the TargetSetting class declared later in this file.
    /// </summary>
    public string TargetSetting;

    public int iObjects;
    public int iTargets;
    public int iTrials;
    public float fResponseTime;
    public float fAverageResponseTime;
    public int iCorePlusTrials;
    public int iNumberOfCorrectSelections;
    public bool bIsSuccess;
    public string sTrialMode;
    public bool bDynamic;
    public bool bOpticFlow;
    public bool bDistribute;
    public bool bSelective;
    public float fOpticFlowSpeed;
    public float fTrialDuration;
    public float fScore;
    public double fDifficultySpeed;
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
    public bool bOpenTraining;
    public string sDualTask;
    public string sComment;
    public string TrainerComment;
    public string TrainerCommentState;

    /// <summary>
    /// Cache for DateRunLocal, where null means not yet parsed. It is private, so Unity
    /// serialization skips it and every newly deserialized object starts unparsed.
    /// </summary>
    System.DateTime? _dDateRunLocal;
    public System.DateTime DateRunLocal
    {
        get
        {
            // On the first read only, MinValue is stored before parsing, so a failed parse
            // (unparseable or null dDateRun) is cached too and never retried. Any later change to
            // dDateRun is not reflected.
            if (_dDateRunLocal == null)
            {
                _dDateRunLocal = System.DateTime.MinValue;
                // TryParse uses the current culture, so the same text can parse differently under
                // other date formats; sDateRunUTCOffset and sDateRunTimezone play no part.
                if (System.DateTime.TryParse(dDateRun, out System.DateTime result))
                {
                    _dDateRunLocal = result;
                }
            }

            return _dDateRunLocal.Value;
        }
    }
}

[System.Serializable]
public class AllSessionsData
{
    public SessionData[] Sessions;

    /// <summary>
    /// A single assessment travels with the full session list.
    /// </summary>
    public AssessmentData Assessment;
}

[System.Serializable]
public class AssessmentData
{
    public float Speed;
    public int Target;
    public float Duration;
}

[System.Serializable]
public class GetBaselineStatsResponse
{
    public GetBaselineStatsResponseData Data;

    public string Result;
    public string Message;
}
[System.Serializable]
public class GetBaselineStatsResponseData
{
    public GetBaselineStatsResponseGroupAggregation GroupAggregation;
    public GetBaselineStatsResponseUsers[] Users;
}
[System.Serializable]
public class GetBaselineStatsResponseGroupAggregation
{
    public float fInitialBaseline;
    public float fFinalBaseline;
}
[System.Serializable]
public class GetBaselineStatsResponseUsers
{
    public string FirstName;
    public string LastName;
    public string sVelvoLioUserId;

    public float fInitialBaseline;
    public float fFinalBaseline;
}

[System.Serializable]
public class GetImprovementStatsResponse
{
    public GetImprovementStatsResponseData Data;
    
    public string Result;
    public string Message;
}
[System.Serializable]
public class GetImprovementStatsResponseData
{
    public GetImprovementStatsResponseGroupAggregation GroupAggregation;
    public GetImprovementStatsResponseUsers[] Users;
}
[System.Serializable]
public class GetImprovementStatsResponseGroupAggregation
{
    public float fUserImprovement;
}
[System.Serializable]
public class GetImprovementStatsResponseUsers
{
    public string FirstName;
    public string LastName;
    public string sVelvoLioUserId;

    public float fUserImprovement;
    public float fFinalBaseline;
}

/// <summary>
/// Nested first by All, Male and Female, then by age band, with each band holding Top, Avg and
/// Bottom arrays.
/// </summary>
[System.Serializable]
public class GetSessionsNormativeData
{
	public GetSessionsNormativeDataAges All;
	public GetSessionsNormativeDataAges Male;
	public GetSessionsNormativeDataAges Female;
}
[System.Serializable]
public class GetSessionsNormativeDataAges
{
	public GetSessionsNormativeDataValues All;
	public GetSessionsNormativeDataValues Under16;
	/// <summary>
	/// Age-band names start with an underscore because C# identifiers cannot begin with a digit;
	/// name-based mapping needs the serialized keys to match these names exactly.
	/// </summary>
	public GetSessionsNormativeDataValues _16_18;
	public GetSessionsNormativeDataValues _19_21;
	public GetSessionsNormativeDataValues _22_35;
	public GetSessionsNormativeDataValues _35_65;
}
[System.Serializable]
public class GetSessionsNormativeDataValues
{
	/// <summary>
	/// Nothing here makes the three arrays the same length, so code that reads them at one index
	/// should check each length.
	/// </summary>
	public float[] Top;
	public float[] Avg;
	public float[] Bottom;
}

[System.Serializable]
public class GetSessionsStatsResponse
{
    public GetSessionsStatsResponseData Data;

    public string Result;
    public string Message;
}
[System.Serializable]
public class GetSessionsStatsResponseData
{
    public GetSessionsStatsResponseAggregatedSessions AggregatedSessions;
    public GetSessionsStatsResponseUsers[] Users;
}
[System.Serializable]
public class GetSessionsStatsResponseAggregatedSessions
{
    public int NumUsers;
    public int NumGroups;
    public int NumTrainers;
    public float[] Sessions;
}
[System.Serializable]
public class GetSessionsStatsResponseUsers
{
    public string FirstName;
    public string LastName;
    public string sVelvoLioUserId;

    public float fFinalBaseline;
    public GetSessionsStatsResponseUserSession[] Sessions;
}
[System.Serializable]
public class GetSessionsStatsResponseUserSession
{
    /// <summary>
    /// SessionNumber is a string here but an int in SessionData, so comparing sessions across the
    /// two types needs a conversion.
    /// </summary>
    public string SessionNumber;
    public string dDateRun;
    public string sDateRunUTCOffset;
    public string sDateRunTimezone;
    public float fScore;
    public float fNormAt4;
    public int iTargets;
    public float fTrialDuration;
    public string sNTe;
    public string sNTP;
    public string sNTPPh;
    public string sRenderingMode;
    public string TargetSetting;
    public bool bOpenTraining;
    public string sDualTask;

    public string sTrialMode;
    public int iTrials;
}

[System.Serializable]
public class GetUsersInGroup
{
    public GetUsersInGroupUser[] Data;
    public string Result;
    public string Message;
}

[System.Serializable]
public class GetUsersInGroupUser
{
    public string sVelvoLioUserId;
    public string FirstName;
    public string LastName;
    /// <summary>
    /// fFinalBaseline is a string here, unlike the float fields of the same name in the stats user
    /// types, so it must be parsed before any arithmetic.
    /// </summary>
    public string fFinalBaseline;
}

[System.Serializable]
public class Result
{
    /// <summary>
    /// Current positions (sCurrentNTPSession, sCurrentNTPPh) are strings while the totals are ints,
    /// so comparing progress against a total needs parsing.
    /// </summary>
    public int iSequence;
    public string sSessionID;
    public string sNTp;
    public int iTotalNTPSessions;
    public string sCurrentNTPSession;
    public string sCurrentNTPPh;
    public int iTotalNTPhSessions;
    public bool bRepeatLastNTPh;
}

[System.Serializable]
public class Temp_Data
{
    public Result[] Results;
}

[System.Serializable]
public class TemplateData
{
    public Temp_Data Data;

    public string Result;
    public string Message;
}
[System.Serializable]
public class TrainerCommentData
{
    public TrainerCommentCollection Data;

    public string Result;
    public string Message;
}
[System.Serializable]
public class TrainerCommentCollection
{
    public TrainerCommentInfo[] Comments;
}

/// <summary>
/// Describes target appearance. The nested Rotation, TargetStyle and TargetLight types hold the
/// parts, and the fields at the end hold one of each alongside media and background.
/// </summary>
[System.Serializable]
public class TargetSetting
{
    [System.Serializable]
    public class Rotation
    {
        public float RotationsPerSecond;
        /// <summary>
        /// Start and End are Unity Vector3 values, which serialize as x, y and z floats.
        /// </summary>
        public Vector3 Start;
        public Vector3 End;
    }

    [System.Serializable]
    public class TargetStyle
    {
        /// <summary>
        /// Colors are kept as strings and nothing here converts them, so they must be turned into
        /// Unity colors before rendering.
        /// </summary>
        public string TargetColor;
        public string NumberColor;
        public float SelectionTargetMetallic;
        public float SelectionBackgroundOpacity;
    }
    [System.Serializable]
    public class TargetLight
    {
        [System.Serializable]
        public class LightData
        {
            public float Intensity;
            public string Color;
        }

        /// <summary>
        /// Environmental and directional light share the LightData shape of an intensity and a
        /// color string.
        /// </summary>
        public LightData Environmental;
        public LightData Directional;
    }

    public string Instance;
    public bool IsDefault;

    public MultiLanguageText sTitle;
    public string sIcon;
    public string TargetTextureURL;

    public TargetStyle Color;
    public Rotation RotationJSON;
    public TargetLight LightJSON;
    public TargetSettingMedia MediaURL;
    public TargetSettingBackground BackgroundURL;
}

[System.Serializable]
public class ProgramInfo
{
    /// <summary>
    /// The current program is held both as text in sCurrentNTp and as a number in iCurNTp; nothing
    /// here keeps either in step with Programs.
    /// </summary>
    public string sCurrentNTp;
    public int iCurNTp;

    public List<Program> Programs;
}

[System.Serializable]
public class Program
{
    public int iSequence;
    public string Instance;
    public string sTitle;
    public string sSDesc;
    public string sLDesc;
    public string sIconPath;
    /// <summary>
    /// iNumPhases and iNumSessions are stored counts, not computed from Phases, so they can differ
    /// from Phases.Count if only one side is updated.
    /// </summary>
    public int iNumPhases;
    public int iNumSessions;
    public float fPercentage;

    public List<Phase> Phases;
}
[System.Serializable]
public class Phase
{
    public int iSequence;
    public string Instance;
    public string sTitle;
    public string sSDesc;
    public string sLDesc;
    public string sIconPath;

    public int iSessionsTotal; // total sessions of the phase
    /// <summary>
    /// iSessionsComplete and iSessionsTotal are stored values; neither is derived from
    /// SessionGroups here.
    /// </summary>
    public int iSessionsComplete;

    public SessionGroup[] SessionGroups;
}

[System.Serializable]
public class UserStats
{
    public float fBestScore;
    public int iSessionsCompleted;
    public float fUserImprovement;
    public float fAvgLearningRate;
    public float fBestLearningRate;
    public float fHighestSpeed;
    public float fInitialBaseline;
    public float fFinalBaseline;
    /// <summary>
    /// The best-score and highest-speed dates stay as unparsed strings, unlike
    /// SessionData.dDateRun, which DateRunLocal converts.
    /// </summary>
    public string dBestScoreDate;
    public string dHighestSpeedDate;
    public float fLearningRateGoal;

    public float fLatestScore;
}
