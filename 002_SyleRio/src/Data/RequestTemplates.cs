using System;
using System.Collections.Generic;

// Request bodies, sent with JsonUtility: each field name is the JSON key the server reads.

[Serializable]
public class PutUserInfo
{
    public string Gender;
    public string DOB;
    public string FirstName;
    public string LastName;
    public string Purpose;
    public string Cognition;
    public string Email;
}

/// <summary>
/// Both passwords travel as lower-case SHA1 hashes.
/// </summary>
[Serializable]
public class UpdatePassword
{
    public string Password;
    public string OldPassword;
    public bool CheckCurrentPassword;
}

/// <summary>
/// ExcludeDualTasks is a comma-separated list of dual-task instances, or null.
/// </summary>
[Serializable]
public class PutAdvancedTrainingPreference
{
    public bool IsDisableVaried;
    public bool IsDisableDualTask;
    public string ExcludeDualTasks;
}

[Serializable]
public class PutUserRenderingSettings
{
    public string AnaglyphPreset;
}

[Serializable]
public class PostEncryptedSessionData
{
    public string EncryptedSessionData;
}

[Serializable]
public class PostChangeRoleAndLicenseData
{
    public string Role;
    public string UserPackage;
}

/// <summary>
/// 0 activates the users, 1 deactivates them.
/// </summary>
[Serializable]
public class PutUpdateUserStatus
{
    public int NewCurStatus;
}

/// <summary>
/// ExpirationYear holds the last two digits of the year.
/// </summary>
[Serializable]
public class PutUpdatePaymentInfo
{
    public string FirstName;
    public string LastName;
    public string CardNumber;
    public string ExpirationMonth;
    public string ExpirationYear;
    public string CVV;
}

[Serializable]
public class PutSetLicenseStatus
{
    public bool IsAutoRenew;
    public string Reason;
    public string Feedback;
}

[Serializable]
public class PutUpdateAddresses
{
    public InvoiceAddress ShippingAddress;
    public InvoiceAddress BillingAddress;
    public bool IsBillingSameAsShipping;
}

/// <summary>
/// A new user with personal details and password (a lower-case SHA1 hash). InvitedUserId is the
/// trainer who gets the user.
/// </summary>
[Serializable]
public class PutCreateUser
{
    public string Email;
    public string Role;
    public string FirstName;
    public string LastName;
    public string Password;
    public string ProgramId;
    public string GroupId;
    public string InvitedUserId;
    public int Target;
    public float Treshold;
    public int TrialDuration;
    public string DashboardMode;
    public string UserPackage;
    public bool IsAbleToAddEndusers;
    public bool IsAbleToDoOpenTraining;
    public bool IsEnableLeaderboard;
    public bool IsExternal;
    public bool IsGuidedProgram;
    public string ActivateOn;
    public int MonthsUntilExpiration;
}

/// <summary>
/// An invitation: the user fills in the personal details at regUrl.
/// </summary>
[Serializable]
public class PostInviteUser
{
    public string Email;
    public string Role;
    public string ProgramId;
    public string GroupId;
    public string InvitedUserId;
    public string regUrl;
    public string loginUrl;
    public int Target;
    public float Treshold;
    public int TrialDuration;
    public string DashboardMode;
    public string UserPackage;
    public bool IsAbleToAddEndusers;
    public bool IsAbleToDoOpenTraining;
    public bool IsEnableLeaderboard;
    public bool IsExternal;
    public bool IsGuidedProgram;
    public int MonthsUntilExpiration;
}

[Serializable]
public class PutUpdateEndUser
{
    public string FirstName;
    public string LastName;
    public string Email;
    public string CurStatus;
    public bool IsAutoRenew;
    public string LicenseTerminationDate;
    public bool IsAbleToDoOpenTraining;
    public bool IsEnableLeaderboard;
    public string DashboardMode;
    public string UserPackage;
    public int Target;
    public int TrialDuration;
}

[Serializable]
public class PutAdminInfo
{
    public string FirstName;
    public string LastName;
    public string Email;
    public string CurStatus;
    public bool IsAutoRenew;
    public string LicenseTerminationDate;
    public bool IsAbleToAddEndusers;
    public bool IsAbleToDoOpenTraining;
    public bool IsEnableLeaderboard;
    public string DashboardMode;
}

[Serializable]
public class PutAssignUsersToTrainer
{
    public string Admin;
}

[Serializable]
public class PutAssignUsersToGroup
{
    public string Group;
}

[Serializable]
public class PutAssignProgramToUser
{
    public PutAssignProgramToUserSequence[] ProgramSequence;
    public bool IsGuidedProgram;
}

/// <summary>
/// One program of a user's queue. Sequence is 1-based; programs already done are sent with an
/// empty Id.
/// </summary>
[Serializable]
public class PutAssignProgramToUserSequence
{
    public string Id;
    public string Program;
    public int Sequence;
}

[Serializable]
public class PutGroupInfo
{
    public string Name;
    public string Description;
}

[Serializable]
public class PutOrgInfo
{
    public string OrgName;
    public string TargetSetting;
    public string DefaultGroupId;
    public string DefaultNTpInstance;
    public string DefaultDashboardOption;
    public bool DefaultOpenTrainingOption;
    public bool IsOptInLeaderboard;
    public bool IsGuidedProgram;
}

/// <summary>
/// Questionnaires and Items are comma-separated instances; with Exclude set, Items lists the rows
/// left out rather than those picked.
/// </summary>
[Serializable]
public class PostExportData
{
    public bool ExportQuestionnaire;
    public bool ExportSessions;
    public string Questionnaires;
    public string DateFrom;
    public string DateTo;
    public string Items;
    public bool Exclude;
}

[Serializable]
public class PutTransferOrgUsersData
{
    public List<PostTransferOrgUsersUser> Users;
}

/// <summary>
/// IsTransfer accepts the user's request to join; false declines it.
/// </summary>
[Serializable]
public class PostTransferOrgUsersUser
{
    public string Instance;
    public bool IsTransfer;
}

[Serializable]
public class PutTrainerCommentData
{
    public string Comment;
    public bool IsShownToUser;
}

/// <summary>
/// Content is the whole CSV file as UTF-8 text; the server parses it.
/// </summary>
[Serializable]
public class PostImportUsers
{
    public string Content;
}
