/*
 * Defines a paged list of organisation users: the Result/Message envelope wraps PaginationData and
 * an OrgUser array. OrgUser is also the base of OrgAdmin, so any field added here appears in admin
 * entries too.
 */
using System;

[Serializable]
public class OrgUsersDataResult
{
    public OrgUsersData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class OrgUsersData
{
    public PaginationData Pagination;
    public OrgUser[] Users;
}

[Serializable]
public class OrgUser
{
    public string Instance;
    public string FirstName;
    public string LastName;
    public string Email;
    public string Role;
    public string AdminName;
    public string GroupName;
    public string sCurrentNTp;
    public string CurStatus;
    public string InvitedUserId;
    public bool IsB2B2C;
    public bool IsInvite;
    public bool IsAbleToDoOpenTraining;
    public bool IsEnableLeaderboard;
    public string DashboardMode;
    /// <summary>
    /// Dates here are kept as strings and are not parsed in this type.
    /// </summary>
    public string RegDate;
    public string LastSessionDate;
    public string LicenseExpirationDate;
    public string LicenseTerminationDate;
    public string ActivateOn;
    public bool IsAutoRenew;
    public int RenewalDayOfMonth;
    public string UserPackage;
    public string UserType;
    public bool HasCustomizableProgram;
    public int Target;
    public int TrialDuration;
    public int SessionNumber;
    public bool IsGuidedProgram;
}

/// <summary>
/// Shared by the user, admin and group list responses to carry row count, page count, current page
/// and total.
/// </summary>
[Serializable]
public class PaginationData
{
    public int NumRows;
    public int NumPages;
    public int PageNum;
    public int Total;
}
