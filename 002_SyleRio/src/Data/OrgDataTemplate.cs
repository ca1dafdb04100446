using System;
using System.Collections.Generic;

[Serializable]
public class GetOrgStatsResponse
{
    public GetOrgStatsResponseData Data;
    public string Result;
    public string Message;
}

/// <summary>
/// The organisation home page: user counts by activity, the stat cards and the recent milestones.
/// </summary>
[Serializable]
public class GetOrgStatsResponseData
{
    public int ActiveUsers;
    public int InactiveUsers;
    public int RecentlyActiveUsers;
    public int RecentlyInactiveUsers;
    public int UsersWithNoSessions;

    public OrgStat[] OrgStats;
    public CoachMilestone[] RecentMilestones;
}

/// <summary>
/// One stat card. The label also picks the card's action, so it is matched by its text.
/// </summary>
[Serializable]
public class OrgStat
{
    public string Label;
    public string Value;
}

[Serializable]
public class B2B2CRequestData
{
    public B2B2CRequestUsers Data;
    public string Result;
    public string Message;
}

/// <summary>
/// Users asking to move into the organisation.
/// </summary>
[Serializable]
public class B2B2CRequestUsers
{
    public List<B2B2CRequestUser> Users;
}

[Serializable]
public class B2B2CRequestUser
{
    public string Instance;
    public string FirstName;
    public string LastName;
    public string Email;
}

/// <summary>
/// A trainer comment on a session, as changed on this device. TrainerCommentState is "read",
/// "hidden" or "unread".
/// </summary>
[Serializable]
public class TrainerCommentInfo
{
    public string SessionId;
    public string TrainerComment;
    public string TrainerCommentState;
}
