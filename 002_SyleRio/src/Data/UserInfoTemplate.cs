using System;
using System.Collections.Generic;
using System.Reflection;

[Serializable]
public class AllUserInfo
{
    public UserInfo Data;
    public string Result;
    public string Message;
}

/// <summary>
/// The logged-in user's account, licence, package and training settings. Dates are API date
/// strings and are parsed by the callers.
/// </summary>
[Serializable]
public class UserInfo
{
    public string Instance;
    public string sEmail;
    public string sFirstName;
    public string sLastName;
    public string sOrgId;
    public string CreatedOn;
    public string IsolatedMediaURL;
    public string OrgLogoUrl;

    /// <summary>
    /// "1" means the account is disabled.
    /// </summary>
    public string bCurStatus;
    public bool LicenseIsAutoRenew;
    public string LicenseTerminationDate;
    public bool IsExternal;
    public bool IsB2C;
    public bool bAcceptedTerms;
    public bool ForceChangePassword;

    public bool AdvancedAdmin;
    public bool OrgIsAdvanced;
    public bool IsAbleToAddEndusers;
    public bool IsVREnabled;

    public UserPackageInfo UserPackage;
    public bool HasUpgradedUserPackage;
    public string PackageUpgradeURL;

    public SubAccountInfo SubAccountInfo;

    public List<DualTask> DualTaskOptions;
    public List<TargetSetting> ExerciseTargetSettingOptions;
    public List<TargetSetting> UserTargetSettingOptions;
    /// <summary>
    /// Instance of the theme the user picked for training; empty when none was picked.
    /// </summary>
    public string UserTargetSetting;
    public string OrgTargetSetting;
    public AdvancedTrainingPreference AdvancedTrainingPreference;
    public bool HasAdvancedTrainingPreference;
    public string AnaglyphPreset;
    public bool IsVoiceRecognitionEnabled;

    public DashboardModeInfo DashboardMode;
    /// <summary>
    /// One of "", "hide", "show_collapse", "show_expand" or "disable".
    /// </summary>
    public string LeaderboardState;

    public string CalvalorBusinessSiteAddress;
    public string CoachReferralLink;

    public string LastSessionDate;
    public string FirstLoginDate;
    public int SessionNumber;
    public string sCurrentNTp;
    public int iCurNTp;
    public string GroupId;
    public string GroupName;
    public float fInitialBaseline;

    public int WeeklyGoalCurrent;
    public int WeeklyGoalTotal;
    public int WeeklyGoalStreak;
    public string WeeklyGoalStreakDate;

    public string Gender;
    public string DOB;
    public string Purpose;
    public string Cognition;

    public bool HasCompletedAcademyCourse;
    /// <summary>
    /// A URL, or JSON text of the help squares when it starts with '{'.
    /// </summary>
    public string UserGuideURL;

    public UserInfo()
    {
    }

    /// <summary>
    /// A field-by-field copy. Nested objects and lists are shared with the source, not cloned.
    /// </summary>
    public UserInfo(UserInfo other)
    {
        Copy(other);
    }

    /// <summary>
    /// Overwrites every field of this user with the value of the same field in other.
    /// </summary>
    public void Copy(UserInfo other)
    {
        foreach (FieldInfo field in typeof(UserInfo).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            field.SetValue(this, field.GetValue(other));
        }
    }
}

/// <summary>
/// The features the user's package opens.
/// </summary>
[Serializable]
public class UserPackageInfo
{
    public bool OpenTrainingAccess;
    public bool Anaglyph3dAccess;
    public bool Active3dAccess;
    public bool CoachAccess;
    public bool GoalSettingAccess;
    public bool IndividualStatsAccess;
    public bool HasUpgrade;
}

/// <summary>
/// The stored dashboard mode per dashboard: "standard", "lite" or "" when none was chosen.
/// </summary>
[Serializable]
public class DashboardModeInfo
{
    public string organization;
    public string enduser;
}

/// <summary>
/// Family sub-accounts. UnassignedAccounts is a count of free seats, not a list.
/// </summary>
[Serializable]
public class SubAccountInfo
{
    public List<SubAccountData> Active;
    public List<SubAccountData> Pending;
    public int UnassignedAccounts;
    public int SubAccountReminderCount;
}

[Serializable]
public class SubAccountData
{
    public string Email;
    public bool IsAutoRenew;
}

[Serializable]
public class AdvancedTrainingPreference
{
    public AdvancedTrainingPreferenceData Varied;
    public AdvancedTrainingPreferenceData DualTask;
}

/// <summary>
/// Exclude lists the phases the user asked never to be offered again; it can be null.
/// </summary>
[Serializable]
public class AdvancedTrainingPreferenceData
{
    public bool IsDisable;
    public List<AdvancedTrainingExcludedItem> Exclude;
}

[Serializable]
public class AdvancedTrainingExcludedItem
{
    public string Instance;
    public string sTitle;
}
